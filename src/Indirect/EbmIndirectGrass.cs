/*
 * Harmony patches take every InstanceRenderer whose material uses Custom/Grass off the game's
 * update list and record it as a patch: a row in the fixed patch buffer plus a block of slots in
 * the shared instance buffer. Enable, disable and write hooks keep the set current: they take,
 * forget or mark the patch pending. On each frame's main-camera pre-cull, OnPreCull runs the
 * once-a-second Sweep, uploads pending patches within a time budget, calls Relayout when the
 * layout changed, then dispatches the clear, cull and expand kernels and issues one indirect draw
 * per kind. All state is static and is only reset by ReleaseAll, which Stop and Shutdown reach
 * after handing renderers back. Arrays of renderers whose blades are stable are pooled: the Clear
 * and SetInstance* prefixes give such a renderer a real array before the game writes again, and
 * the transpiled constructor rents new arrays from that pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    // Takes every InstanceRenderer whose material uses "Custom/Grass" off the game's per-frame list, keeps its blades in
    // one GPU buffer, culls them with the EbmGrass compute kernels and draws each kind (mesh, material, shadow mode) with
    // one indirect call under a clone of its material. Stop hands every renderer back to the game.
    internal static class EbmIndirectGrass
    {
        /// <summary>
        /// One draw group, keyed by mesh, material and shadow mode. Index is the group's position
        /// in s_kindList, and it also selects the group's 5-word slot in s_args and its entry in
        /// s_kindBase.
        /// </summary>
        private sealed class Kind
        {
            public int Index;
            public Mesh Mesh;
            public Material Source;
            public Material Clone;            // copy of the renderer's material on the indirect shader, instancing on
            public MaterialPropertyBlock Props;
            public ShadowCastingMode Shadow;
            public int Members;               // renderers of this kind
            /// <summary>
            /// Total blades of this kind's live, non-empty patches, summed again on every Relayout.
            /// </summary>
            public int Capacity;
            /// <summary>
            /// First index of this kind's range in the visible list: a running sum of Capacity in
            /// s_kindList order.
            /// </summary>
            public int Base;
            /// <summary>
            /// Passed as worldBounds to the draw, so Unity culls the whole kind against it.
            /// </summary>
            public Bounds World;
            /// <summary>
            /// Whether World has been assigned yet in the current Relayout pass.
            /// </summary>
            public bool BoundsSet;
            public bool BoundsDirty = true;   // members added/removed: the kind's world bounds recomputed on the next layout
            public int Signature;             // shared material's shader-relevant state
        }

        // one blade patch = one game renderer
        private sealed class Patch
        {
            public InstanceRenderer R;
            /// <summary>
            /// Blades last uploaded, at most 1023; 0 means an empty row with no slots.
            /// </summary>
            public int Count;
            public Kind Kind;
            /// <summary>
            /// True exactly while the patch sits in s_pending; MarkPending and the flush in
            /// OnPreCull keep the two in step.
            /// </summary>
            public bool Pending;
            public Vector4 Sphere; // for Relayout's per-kind bounds
            public int Born;        // Time.frameCount at take: decides which of two takes of one place is the newer
            public bool Retired;    // its row and slot were inherited by a newer patch at the same place
            /// <summary>
            /// Computed once by PlaceKey at take time; this patch's key into s_byPlace.
            /// </summary>
            public long MapKey;
            /// <summary>
            /// Index into s_patch, s_state and s_rows; -1 until Upload allocates one.
            /// </summary>
            public int Row = -1;
            /// <summary>
            /// First instance index of the patch's block; its matrices start at float4 element Slot
            /// * 3 of s_o2w.
            /// </summary>
            public int Slot = -1;
            /// <summary>
            /// Index into ClassSize: the block holds ClassSize[Class] instances.
            /// </summary>
            public int Class = -1;
            public float Gen;          // fade generation: carried across by an inherited rebuild
            public ulong Hash;         // content hash of the uploaded blades: an unchanged re-upload is skipped whole
            public bool HasHash;
            public bool Recycled;      // its array was handed to the shared pool
            /// <summary>
            /// Sweeps since the blades last changed; reset whenever a change is seen.
            /// </summary>
            public int StableSweeps;
            public uint Flags;
            public float LodMin;
            public float LodMax;       // the written row values, for the sweep's flags-only change check
        }

        /// <summary>
        /// Caps both the number of taken renderers and the rows of the fixed buffers sized at
        /// creation.
        /// </summary>
        private const int MaxPatches = 4096;

        /// <summary>
        /// Kernel indices from FindKernel; they stay -1 while the compute shader is missing.
        /// </summary>
        private static int k_Clear = -1, k_Cull = -1, k_Expand = -1, k_Copy = -1;

        /// <summary>
        /// Words: index count, instance count, index start, base vertex, start instance. Relayout
        /// writes 0 for the instance count, and the compute kernels are bound to this buffer before
        /// the draw reads it.
        /// </summary>
        private const int ArgWords = 5; // 5-word slots for RenderMeshIndirect
        private const int MaxKinds = 256;
        /// <summary>
        /// Slot block sizes by class: a 100-blade patch takes class 2, a block of 128.
        /// </summary>
        private static readonly int[] ClassSize = { 16, 32, 64, 128, 256, 512, 1024 };
        /// <summary>
        /// Rows below this index have been handed out; the cull and expand dispatches cover rows 0
        /// to s_rowHigh - 1.
        /// </summary>
        private static int s_rowHigh;
        private static readonly Stack<int> s_freeRows = new Stack<int>();

        // a row's patch, direct-indexed by row
        private static readonly Patch[] s_rows = new Patch[MaxPatches];

        // free slot lists, one per size class
        private static readonly Stack<int>[] s_freeSlots = { new Stack<int>(), new Stack<int>(), new Stack<int>(), new Stack<int>(), new Stack<int>(), new Stack<int>(), new Stack<int>() };
        private static int s_slotTop;         // slots below here have been handed out
        private static int s_slotCap;         // capacity: grows by doubling, slot indices stable across a grow
        // patches by quantised position+kind
        private static readonly Dictionary<long, List<Patch>> s_byPlace = new Dictionary<long, List<Patch>>();
        /// <summary>
        /// Shader-name check cached per material; Sweep drops an entry when that material's
        /// signature changes.
        /// </summary>
        private static readonly Dictionary<Material, bool> s_isGrass = new Dictionary<Material, bool>();

        private static float s_gen;
        private static ComputeShader s_cs;
        private static Shader s_shader;
        /// <summary>
        /// True while the GPU path owns grass; every hook checks it before touching a renderer.
        /// </summary>
        private static bool s_on;
        /// <summary>
        /// The bundle lookup runs once, so missing assets are not looked up again.
        /// </summary>
        private static bool s_looked;
        /// <summary>
        /// onPreCull is subscribed once and never removed; OnPreCull returns at once while s_on is
        /// false.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Set when OnPreCull throws; TryStart then refuses to start again for the session.
        /// </summary>
        private static bool s_fault;
        /// <summary>
        /// TryStart is attempted at most once every 5 s of unscaled time.
        /// </summary>
        private static float s_nextTry;
        private static bool s_saidNoCaster;
        private static float s_nextSweep;
        private static float s_nextForeign;
        /// <summary>
        /// Census counters from here on add up between MaybeSay reports, which zeroes them every 30
        /// s.
        /// </summary>
        private static long s_vanillaTicks;
        private static long s_oursTicks;
        private static int s_vanillaFrames;
        private static int s_oursFrames;
        private static int s_vanillaRenderers;
        private static int s_draws;
        private static int s_uploads;
        private static int s_overLimit;
        private static long s_uploadedInst;
        private static int s_carried;
        private static int s_fresh;
        private static int s_stayedNoCaster;
        private static int s_givenBack;
        private static int s_sweepCount;
        private static int s_sweepFlags;
        private static float s_nextSay;
        private static long s_passStart;
        private static float s_nextProve;
        private static bool s_proving;
        /// <summary>
        /// At most this many 1024-entry arrays are kept in s_pool; more are not pushed.
        /// </summary>
        private const int PoolCap = 128;
        private static float s_nextTrim;
        /// <summary>
        /// Set once any array goes to the pool; Stop then clears all clutter so the game rebuilds
        /// the grass it emptied.
        /// </summary>
        private static bool s_anyRecycled;
        /// <summary>
        /// True only when the constructor transpiler replaced exactly one allocation with Rent.
        /// </summary>
        private static bool s_ctorPatched;
        private static int s_recycled;
        private static int s_rented;
        private static int s_restored;
        private static int s_recycleRebuilds;
        private static int s_sameBlades;

        /// <summary>
        /// FieldRefs into the renderer's private fields; Invoke returns a ref, so assigning to it
        /// replaces the field, as Stop, Forget and Sweep do with m_instances.
        /// </summary>
        private static readonly AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> F_Instances = AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>("m_instances");
        private static readonly AccessTools.FieldRef<InstanceRenderer, int> F_Count = AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");
        private static readonly AccessTools.FieldRef<InstanceRenderer, float> F_LodCount = AccessTools.FieldRefAccess<InstanceRenderer, float>("m_lodCount");
        private static readonly AccessTools.FieldRef<InstanceRenderer, bool> F_FirstFrame = AccessTools.FieldRefAccess<InstanceRenderer, bool>("m_firstFrame");
        /// <summary>
        /// Every renderer currently off the game's list, with its patch; a renderer not in here
        /// belongs to the game.
        /// </summary>
        private static readonly Dictionary<InstanceRenderer, Patch> s_taken = new Dictionary<InstanceRenderer, Patch>();

        /// <summary>
        /// Patches awaiting upload, flushed from the front each frame.
        /// </summary>
        private static readonly List<Patch> s_pending = new List<Patch>();
        // kinds keyed by the renderer's mesh, material and shadow mode
        private static readonly Dictionary<(Mesh, Material, ShadowCastingMode), Kind> s_kinds = new Dictionary<(Mesh, Material, ShadowCastingMode), Kind>();
        /// <summary>
        /// Kinds are never removed before ReleaseAll, so each Index stays valid as an args and base
        /// slot.
        /// </summary>
        private static readonly List<Kind> s_kindList = new List<Kind>();
        /// <summary>
        /// Set by any change to counts, slots, rows or buffers; OnPreCull runs Relayout when it is
        /// set.
        /// </summary>
        private static bool s_layoutDirty = true;

        private static string s_why = "";
        /// <summary>
        /// Looked up once; LayerMask.NameToLayer gives -1 when the layer is absent.
        /// </summary>
        private static int s_layer = -1;

        /// <summary>
        /// Shader property IDs; these names bind the buffers and values to the compute kernels and
        /// the indirect material, so they must match the names the bundle's shaders use.
        /// </summary>
        private static readonly int IdO2W = Shader.PropertyToID("_EbmGrassO2W");
        private static readonly int IdVisible = Shader.PropertyToID("_EbmGrassVisible");
        private static readonly int IdBase = Shader.PropertyToID("_EbmGrassBase");
        private static readonly int IdPatch = Shader.PropertyToID("_EbmGrassPatch");
        private static readonly int IdState = Shader.PropertyToID("_EbmGrassState");
        private static readonly int IdDraw = Shader.PropertyToID("_EbmGrassDraw");
        private static readonly int IdArgs = Shader.PropertyToID("_EbmGrassArgs");
        private static readonly int IdKindBase = Shader.PropertyToID("_EbmGrassKindBase");
        private static readonly int IdVisibleOut = Shader.PropertyToID("_EbmGrassVisibleOut");
        private static readonly int IdCopySrc = Shader.PropertyToID("_EbmGrassCopySrc");
        private static readonly int IdCopyDst = Shader.PropertyToID("_EbmGrassCopyDst");
        private static readonly int IdCopyCount = Shader.PropertyToID("_EbmGrassCopyCount");
        private static readonly int IdPlanes = Shader.PropertyToID("_EbmGrassPlanes");
        private static readonly int IdCam = Shader.PropertyToID("_EbmGrassCam");
        private static readonly int IdPatchCount = Shader.PropertyToID("_EbmGrassPatchCount");
        private static readonly int IdKindCount = Shader.PropertyToID("_EbmGrassKindCount");
        private static readonly int IdStats = Shader.PropertyToID("_EbmGrassStats");
        /// <summary>
        /// s_o2w holds three float4 per slot, s_visible one uint per slot; s_patch (64 B), s_state
        /// and s_draw (8 B each) hold one entry per row; s_stats holds two uints that MaybeProve
        /// reads back.
        /// </summary>
        private static GraphicsBuffer s_o2w, s_patch, s_state, s_draw, s_args, s_kindBase, s_visible, s_stats;
        /// <summary>
        /// One-element arrays for single-row SetData calls, reused to avoid per-call allocation.
        /// </summary>
        private static readonly PatchGpu[] s_rowScratch = new PatchGpu[1];
        private static readonly Vector2[] s_stateScratch = new Vector2[1];
        /// <summary>
        /// Room for the largest upload: 1023 blades times three matrix rows.
        /// </summary>
        private static readonly Vector4[] s_rowsScratch = new Vector4[1023 * 3];
        private static readonly uint[] s_argScratch = new uint[ArgWords];
        private static readonly uint[] s_baseScratch = new uint[MaxKinds];
        /// <summary>
        /// Initial zero contents for the two stats words.
        /// </summary>
        private static readonly uint[] s_statsZero = new uint[2];
        private static readonly Plane[] s_planes = new Plane[6];
        private static readonly Vector4[] s_planes4 = new Vector4[6];
        private static string s_lastSay = "";
        // shared-material floats that go into the signature
        private static readonly int[] s_sigFloats =
        {
            Shader.PropertyToID("_Height"),
            Shader.PropertyToID("_SwaySpeed"),
            Shader.PropertyToID("_SwayDistance"),
            Shader.PropertyToID("_PushDistance"),
            Shader.PropertyToID("_Cutoff"),
            Shader.PropertyToID("_TerrainColorScale"),
        };
        /// <summary>
        /// Filled by PredictSame; InPredicted removes expired entries as it scans.
        /// </summary>
        private static readonly List<Vector4> s_predicted = new List<Vector4>(); // (x, z, radius, expiry)

        /// <summary>
        /// Must match the kernels' row layout: three float4 (48 B) plus four uint (16 B) make the
        /// 64-byte stride of s_patch.
        /// </summary>
        private struct PatchGpu // 64 B per row
        {
            public Vector4 Sphere;
            public Vector4 PosLodMin;
            public Vector4 LodMax;
            public uint Flags;       // bit1 use_lod, bit2 use_xz, bit3 always set
            public uint Count;
            public uint Slot;
            public uint Kind;
        }
        /// <summary>
        /// OnPreCull runs at most once per frame number, even with several main-camera culls.
        /// </summary>
        private static int s_lastFrame = -1;
        /// <summary>
        /// Patches to hand back, collected during Sweep and processed after its loop.
        /// </summary>
        private static readonly List<Patch> s_giveBack = new List<Patch>();
        /// <summary>
        /// Renderer arrays waiting to be reused by Rent.
        /// </summary>
        private static readonly Stack<Matrix4x4[]> s_pool = new Stack<Matrix4x4[]>();
        /// <summary>
        /// One array shared by every recycled renderer; Upload never reads it because recycled
        /// patches are skipped.
        /// </summary>
        private static readonly Matrix4x4[] s_sink = new Matrix4x4[1023];
        private static int s_mainThread = -1;     // only the main thread rents from the pool; others get `new`
        /// <summary>
        /// Smallest pool size seen since the last trim; TrimPool uses it to judge how many arrays
        /// sat unused.
        /// </summary>
        private static int s_poolLow = int.MaxValue;

        private static bool KeyOn => BelriNiaPlugin.IndirectGrass != null && BelriNiaPlugin.IndirectGrass.Value;

        internal static bool Active => s_on;

        /// <summary>
        /// Off when the config entry is missing.
        /// </summary>
        private static bool RecycleOn => BelriNiaPlugin.IndirectGrassArrayRecycle != null && BelriNiaPlugin.IndirectGrassArrayRecycle.Value;

        /// <summary>
        /// On when the config entry is missing.
        /// </summary>
        private static bool CarryOn => BelriNiaPlugin.IndirectGrassFadeCarry == null || BelriNiaPlugin.IndirectGrassFadeCarry.Value;

        /// <summary>
        /// Per-frame upload budget in milliseconds: 0.5 without config, else clamped to 0.1 through
        /// 4.
        /// </summary>
        private static float UploadMs
        {
            get
            {
                if (BelriNiaPlugin.IndirectGrassUploadMs == null) return 0.5f;
                return Mathf.Clamp(BelriNiaPlugin.IndirectGrassUploadMs.Value, 0.1f, 4f);
            }
        }

        /// <summary>
        /// Returns true when the path is on. Otherwise it checks, in order, the fault flag, the
        /// key, a real graphics device, the retry throttle, GPU capability, bundle assets and
        /// foreign patches, and only then takes every active renderer.
        /// </summary>
        private static bool TryStart()
        {
            if (s_on) return true;
            // Any early false leaves grass with the game; the throttle is set only after these
            // cheap checks pass.
            if (s_fault || !KeyOn || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Time.unscaledTime < s_nextTry) return false;
            s_nextTry = Time.unscaledTime + 5f;
            string why = EbmGpuCaps.WhyNot();
            if (why != null) { Warn1(why); return false; }
            // The kernel lookup throws if a kernel is missing; s_cs is then cleared so the check
            // below reports the bundle as unusable.
            if (!s_looked)
            {
                s_looked = true;
                s_cs = EbmIndirectAssets.BundleCompute("EbmGrass");
                s_shader = EbmIndirectAssets.BundleShader("EBM/GrassIndirect");
                if (s_cs != null)
                {
                    try
                    {
                        k_Clear = s_cs.FindKernel("EbmGrassClear");
                        k_Cull = s_cs.FindKernel("EbmGrassCull");
                        k_Expand = s_cs.FindKernel("EbmGrassExpand");
                        k_Copy = s_cs.FindKernel("EbmGrassCopy");
                    }
                    catch (Exception ex)
                    {
                        s_cs = null;
                        EasyBakeLog.Info("[Indirect] grass: the EbmGrass kernels did not load (" + ex.Message + ")");
                    }
                }
            }
            if (s_cs == null || s_shader == null || !s_shader.isSupported)
            {
                Warn1(s_shader != null && !s_shader.isSupported ? "EBM/GrassIndirect cannot run on this graphics card" : "EBM's bundle has no EbmGrass compute / EBM/GrassIndirect shader");
                return false;
            }
            // Another Harmony owner on CustomUpdate or OnEnable keeps grass with the game.
            string owner = ForeignOwner();
            if (owner != null)
            {
                Say("off: " + owner + " also patches InstanceRenderer (vanilla grass, left to it)");
                return false;
            }
            if (s_layer < 0) s_layer = LayerMask.NameToLayer("InstanceRenderer");
            s_on = true;
            // Subscribes once; from here OnPreCull does the per-frame work.
            HookCamera();
            List<IMonoUpdater> list = InstanceRenderer.Instances;
            // Walks backwards because Take removes the renderer from this same list.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var r = list[i] as InstanceRenderer;
                if (r != null && r.isActiveAndEnabled) Take(r);
            }
            return true;
        }

        /// <summary>
        /// Hands each taken renderer back before ReleaseAll clears the tables; s_on is cleared
        /// first so the hooks and OnPreCull stop acting during the hand-back.
        /// </summary>
        private static void Stop(string why)
        {
            if (!s_on) return;
            s_on = false;
            int handed = 0;
            var cam = Utils.GetMainCamera();
            foreach (var p in s_taken.Values)
            {
                var r = p.R;
                if (r == null) continue;
                // Only active renderers go back on the list, and never twice.
                if (r.isActiveAndEnabled && !InstanceRenderer.Instances.Contains(r)) InstanceRenderer.Instances.Add(r);
                if (p.Recycled)
                {
                    // A recycled renderer still holds the shared sink; it gets its own empty array
                    // instead.
                    F_Instances.Invoke(r) = new Matrix4x4[1024];
                    p.Recycled = false;
                }
                // Sets the LOD count to what the game's own LOD gives at the current camera and
                // clears the first-frame flag, so the renderer resumes from that count; failures
                // are ignored.
                try { if (r.m_useLod && cam != null) { F_LodCount.Invoke(r) = VanillaTarget(r, cam.transform.position); F_FirstFrame.Invoke(r) = false; } }
                catch { }
                handed++;
            }
            ReleaseAll();
            // Arrays handed back empty have lost their blades, so all clutter is cleared for the
            // game to fill them again.
            if (s_anyRecycled)
            {
                s_anyRecycled = false;
                try { if (ClutterSystem.instance != null) ClutterSystem.instance.ClearAll(); }
                catch { }
                Say("recycled grass arrays handed back: grass rebuilt once");
            }
            // Pooled arrays are dropped; Rent only hands them out while s_on is set anyway.
            s_pool.Clear();
            Say(string.Format("off ({0}): {1} grass renderer(s) handed back to the game", why, handed));
        }

        /// <summary>
        /// Resets every table and releases all GPU buffers and material clones; it never touches
        /// renderers, so Stop hands them back first.
        /// </summary>
        private static void ReleaseAll()
        {
            s_taken.Clear();
            s_pending.Clear();
            s_freeRows.Clear();
            s_rowHigh = 0;
            Array.Clear(s_rows, 0, s_rows.Length);
            s_byPlace.Clear();
            foreach (var free in s_freeSlots) free.Clear();
            s_slotTop = 0;
            s_slotCap = 0;
            foreach (var k in s_kindList) if (k.Clone != null) UnityEngine.Object.Destroy(k.Clone);
            s_kinds.Clear();
            s_kindList.Clear();
            Release(ref s_o2w);
            Release(ref s_patch);
            Release(ref s_state);
            Release(ref s_draw);
            Release(ref s_args);
            Release(ref s_kindBase);
            Release(ref s_visible);
            Release(ref s_stats);
            s_layoutDirty = true;
        }

        private static void Release(ref GraphicsBuffer b)
        {
            // Leaves the reference null so the next EnsureFixedBuffers or Grow rebuilds the
            // buffer.
            if (b != null) { b.Release(); b = null; }
        }

        /// <summary>
        /// Logs a line only if it differs from the last one, so a repeating state is reported once.
        /// </summary>
        private static void Say(string what) { if (what != s_lastSay) { s_lastSay = what; EasyBakeLog.Info("[Indirect] grass: " + what); } }

        /// <summary>
        /// Shares s_lastSay with Say, so a reason repeated on every retry warns only once in a row.
        /// </summary>
        private static void Warn1(string why)
        {
            string line = "off: " + why;
            if (line == s_lastSay) return;
            s_lastSay = line;
            EasyBakeLog.Warn("[Indirect] grass: the GPU grass path is off for this session (" + why + "); the game draws grass as usual. Nothing is missing.");
        }

        // another owner's patch on these methods may keep the game's path running: the grass is left to the game
        private static string ForeignOwner()
        {
            var checks = new MethodInfo[]
            {
                AccessTools.Method(typeof(InstanceRenderer), "CustomUpdate"),
                AccessTools.Method(typeof(InstanceRenderer), "OnEnable"),  // the renderer's list membership
            };
            foreach (var m in checks)
            {
                if (m == null) continue;
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                foreach (string o in info.Owners)
                    if (o != BelriNiaPlugin.PluginGUID) return o;
            }
            return null;
        }

        // null/otherwise: renderer stays with the game
        private static bool IsGrass(Material m)
        {
            // A null material is never grass, so such renderers stay with the game.
            if (m == null) return false;
            bool v;
            if (s_isGrass.TryGetValue(m, out v)) return v;
            v = m.shader != null && m.shader.name == "Custom/Grass";
            // The cache is emptied whole once it passes 2048 entries, which bounds its size.
            if (s_isGrass.Count > 2048) s_isGrass.Clear();
            s_isGrass[m] = v;
            return v;
        }

        // position quantised to 0.25 m, plus the kind
        private static long PlaceKey(Vector3 pos, Kind k) => (((long)(Mathf.RoundToInt(pos.x * 4f) & 0xFFFFFF)) << 32)
            ^ ((long)(Mathf.RoundToInt(pos.z * 4f) & 0xFFFFFF) << 8) ^ k.Index;

        /// <summary>
        /// Moves one renderer from the game's list into the GPU path; any early return leaves it
        /// with the game.
        /// </summary>
        private static void Take(InstanceRenderer r)
        {
            // Duplicates, mesh-less renderers and non-grass materials are ignored.
            if (r == null || s_taken.ContainsKey(r) || r.m_mesh == null || !IsGrass(r.m_material)) return;
            // At MaxPatches, or past MaxKinds, the renderer stays with the game and is counted as
            // over limit.
            if (s_taken.Count >= MaxPatches) { s_overLimit++; return; }
            var kind = KindFor(r);
            if (kind == null) { s_overLimit++; return; }
            // A shadow-casting kind needs a caster pass in the clone's shader; without one the
            // renderer stays with the game, although its kind was still created.
            if (kind.Shadow != ShadowCastingMode.Off && kind.Clone.FindPass("ShadowCaster") < 0)
            {
                s_stayedNoCaster++;
                if (!s_saidNoCaster) { s_saidNoCaster = true; EasyBakeLog.Info("[Indirect] grass: '" + r.name + "' casts shadows but EBM's grass shader in this bundle has no caster pass; renderers that cast stay with the game"); }
                return;
            }
            // Off the list, the game's own InstanceRenderer pass no longer runs this renderer.
            InstanceRenderer.Instances.Remove(r);
            // Born compares frame numbers, so two takes in the same frame never inherit from each
            // other.
            var p = new Patch { R = r, Kind = kind, Born = Time.frameCount };
            p.MapKey = PlaceKey(r.transform.position, kind);
            s_taken[r] = p;
            kind.Members++;
            // a rebuild at the same place inherits the older patch's fade and row
            if (!CarryOn || !Inherit(p)) { p.Gen = NextGen(); s_fresh++; }
            List<Patch> at;
            // Most places hold one patch, briefly two during a rebuild.
            if (!s_byPlace.TryGetValue(p.MapKey, out at)) s_byPlace[p.MapKey] = at = new List<Patch>(2);
            at.Add(p);
            // Upload happens on the next pre-cull, within the budget.
            MarkPending(p);
        }

        // upload generation: steps by one per fresh renderer and wraps back to 1 after 8 M
        private static float NextGen()
        {
            s_gen = s_gen >= 8e6f ? 1f : s_gen + 1f;
            return s_gen;
        }

        // inherit the fade+row of the oldest same-place non-retired patch
        private static bool Inherit(Patch p)
        {
            List<Patch> list;
            if (!s_byPlace.TryGetValue(p.MapKey, out list)) return false;
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];
                // Skips retired patches, patches taken this frame or later, and destroyed
                // renderers.
                if (o.Retired || o.Born >= p.Born || o.R == null) continue;
                // Removed from s_byPlace here, so Forget skips the place list for a retired patch.
                list.RemoveAt(i);
                o.Retired = true;
                if (o.Pending) { o.Pending = false; s_pending.Remove(o); }
                // The new patch takes over the GPU row and slot block as they are; with equal
                // blades, its pending upload then matches the hash and is skipped.
                p.Row = o.Row; p.Slot = o.Slot; p.Class = o.Class;
                p.Count = o.Count; p.Sphere = o.Sphere;
                p.Gen = o.Gen;
                p.Flags = o.Flags; p.LodMin = o.LodMin; p.LodMax = o.LodMax;
                p.Hash = o.Hash; p.HasHash = o.HasHash;
                // The row now points at the heir, so FreeRow and the sweep find the live patch.
                if (p.Row >= 0) s_rows[p.Row] = p;
                // The retired patch keeps nothing, so its later Forget frees no row or slot.
                o.Row = -1; o.Slot = -1; o.Class = -1;
                s_carried++;
                return true;
            }
            return false;
        }

        private static void MarkPending(Patch p) { if (!p.Pending && !p.Retired) { p.Pending = true; s_pending.Add(p); } }

        /// <summary>
        /// Returns the existing kind for this key or creates one; null once MaxKinds exist.
        /// </summary>
        private static Kind KindFor(InstanceRenderer r)
        {
            var key = (r.m_mesh, r.m_material, r.m_shadowCasting);
            Kind k;
            if (s_kinds.TryGetValue(key, out k)) return k;
            if (s_kindList.Count >= MaxKinds) return null;
            k = new Kind { Index = s_kindList.Count, Mesh = r.m_mesh, Source = r.m_material, Shadow = r.m_shadowCasting, Props = new MaterialPropertyBlock() };
            // The clone copies the renderer's material and then swaps in the indirect shader;
            // HideAndDontSave keeps it out of scenes and saves, and ReleaseAll destroys it.
            k.Clone = new Material(r.m_material) { name = r.m_material.name + " (EBM grass)", shader = s_shader, enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            k.Clone.renderQueue = r.m_material.renderQueue;
            k.Signature = Signature(r.m_material);
            s_kinds[key] = k;
            s_kindList.Add(k);
            s_layoutDirty = true;
            // Logs the first kind and any kind whose queue changed when the shader was swapped.
            if (k.Index == 0 || k.Clone.renderQueue != r.m_material.renderQueue)
                EasyBakeLog.Debug(string.Format("[Indirect] grass: kind '{0}' queue {1} -> clone {2}, shadows {3}",
                    r.m_material.name, r.m_material.renderQueue, k.Clone.renderQueue, k.Shadow));
            return k;
        }

        // every value the indirect shader binds from the renderer's shared material, so a change is seen by state, not
        // by object reference
        private static int Signature(Material m)
        {
            unchecked
            {
                int h = 17;
                var t = m.GetTexture("_MainTex");
                h = h * 31 + (t != null ? t.GetInstanceID() : 0);

                // The terrain colour texture is read only when the shader declares the property.
                var tc = (m.HasProperty("_TerrainColorTex") && m.shader != null && m.shader.FindPropertyIndex("_TerrainColorTex") >= 0) ? m.GetTexture("_TerrainColorTex") : null;
                h = h * 31 + (tc != null ? tc.GetInstanceID() : 0);
                h = h * 31 + m.color.GetHashCode();
                if (m.HasProperty("_EmissionColor")) h = h * 31 + m.GetColor("_EmissionColor").GetHashCode();
                for (int i = 0; i < s_sigFloats.Length; i++)
                    if (m.HasProperty(s_sigFloats[i])) h = h * 31 + m.GetFloat(s_sigFloats[i]).GetHashCode();
                h = h * 31 + (m.shader != null ? m.shader.GetInstanceID() : 0);
                h = h * 31 + m.renderQueue;
                return h;
            }
        }

        /// <summary>
        /// Drops a renderer from the GPU path without returning it to the game's list; the
        /// OnDisable hook and GiveBack use it.
        /// </summary>
        private static void Forget(InstanceRenderer r)
        {
            Patch p;
            if (r == null || !s_taken.TryGetValue(r, out p)) return;
            s_taken.Remove(r);
            // Keeps s_pending in step with the Pending flag.
            if (p.Pending) s_pending.Remove(p);
            // A recycled renderer holds the shared sink, so it gets its own array before it leaves.
            if (p.Recycled) { F_Instances.Invoke(r) = new Matrix4x4[1024]; p.Recycled = false; }
            // Empty place lists are removed so s_byPlace does not keep dead keys.
            if (!p.Retired) { List<Patch> at; if (s_byPlace.TryGetValue(p.MapKey, out at)) { at.Remove(p); if (at.Count == 0) s_byPlace.Remove(p.MapKey); } }
            // FreeRow zeroes the GPU row before releasing it, so a stale row never draws.
            FreeRow(p); FreeSlots(p);
            // A member leaving changes the kind's bounds; Relayout recomputes them.
            if (p.Kind != null) { p.Kind.Members--; p.Kind.BoundsDirty = true; }
            s_layoutDirty = true;
        }

        // hands one renderer back to the game's list; a recycled one gets a fresh array and its grass rebuilt
        private static void GiveBack(Patch p)
        {
            // Recycled is read before Forget clears it.
            var r = p.R;
            bool recycled = p.Recycled;
            Forget(r);
            if (r == null) return;
            if (recycled)
            {
                // The renderer held the shared sink and Forget gave it its own, empty array;
                // ResetGrass makes the game fill it again.
                if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(r.transform.position, 0.5f);
            }
            // The renderer goes back only when active and not already listed.
            if (r.isActiveAndEnabled && !InstanceRenderer.Instances.Contains(r)) InstanceRenderer.Instances.Add(r);
            var cam = Utils.GetMainCamera();
            // Same LOD seeding as in Stop, for one renderer.
            try { if (r.m_useLod && cam != null) { F_LodCount.Invoke(r) = VanillaTarget(r, cam.transform.position); F_FirstFrame.Invoke(r) = false; } }
            catch { }
            s_givenBack++;
        }

        /// <summary>
        /// Smallest class that fits: 17 blades gives class 1 (32); counts over 1024 fall into the
        /// last class, though Upload caps counts at 1023.
        /// </summary>
        private static int ClassFor(int count)
        {
            for (int c = 0; c < ClassSize.Length; c++) if (count <= ClassSize[c]) return c;
            return ClassSize.Length - 1;
        }

        // a patch's slot follows its blade count's size class
        private static bool AllocSlots(Patch p, int count)
        {
            // A count of 0 is treated as 1.
            int want = ClassFor(Mathf.Max(1, count));
            // A patch keeps its block while its count stays in the same class.
            if (p.Slot >= 0 && p.Class == want) return true;
            // Freed blocks go only to their own class's stack; s_slotTop never moves down before
            // ReleaseAll.
            FreeSlots(p);
            int at;
            if (s_freeSlots[want].Count > 0) at = s_freeSlots[want].Pop();
            else
            {
                // Bump allocation. Example: top 16384, capacity 16384, class 2 makes next 16448,
                // so Grow doubles the pool to 32768 slots.
                int next = s_slotTop + ClassSize[want];
                if (next > s_slotCap && !Grow(next)) return false;
                at = s_slotTop; s_slotTop = next;
            }
            p.Slot = at; p.Class = want; s_layoutDirty = true;
            return true;
        }

        private static void FreeSlots(Patch p)
        {
            if (p.Slot < 0) return;
            s_freeSlots[p.Class].Push(p.Slot);
            p.Slot = -1; p.Class = -1;
        }

        // rows live in one fixed buffer; the row's state starts at the renderer's current LOD ratio
        private static int AllocRow(Patch p)
        {
            if (p.Row >= 0) return p.Row;
            int row;
            if (s_freeRows.Count > 0) row = s_freeRows.Pop();
            else if (s_rowHigh < MaxPatches) row = s_rowHigh++;
            else row = -1;
            if (row < 0) return -1;
            p.Row = row;
            s_rows[row] = p;
            float ratio = 0f;
            var r = p.R;
            // Seeds the row from the game's LOD state: lodCount 300 over 600 blades gives 0.5; no
            // LOD, first frame, no blades or any exception gives 0.
            try { if (r != null && r.m_useLod && !F_FirstFrame.Invoke(r)) { int n = F_Count.Invoke(r); ratio = n > 0 ? Mathf.Clamp01(F_LodCount.Invoke(r) / n) : 0f; } } catch { }
            s_stateScratch[0] = new Vector2(ratio, -1f);
            s_state.SetData(s_stateScratch, 0, row, 1);
            return row;
        }

        /// <summary>
        /// Zeroes the row on the GPU, then returns its index to the free stack.
        /// </summary>
        private static void FreeRow(Patch p)
        {
            if (p.Row < 0) return;
            // a zeroed row draws nothing
            s_rowScratch[0] = default(PatchGpu);
            s_patch.SetData(s_rowScratch, 0, p.Row, 1);
            s_rows[p.Row] = null;
            s_freeRows.Push(p.Row);
            p.Row = -1;
            // When every handed-out row is free again, the high-water mark drops to 0, which also
            // ends OnPreCull before its dispatches.
            if (s_freeRows.Count == s_rowHigh) { s_freeRows.Clear(); s_rowHigh = 0; }
        }

        /// <summary>
        /// Grows the instance pool to at least `need` slots by doubling from 16384; existing slot
        /// indices keep their data.
        /// </summary>
        private static bool Grow(int need)
        {
            int next = Mathf.Max(1 << 14, s_slotCap);
            while (next < need) next *= 2;
            if (next == s_slotCap) return true;
            // Three float4 of 16 B per slot: the top three rows of each blade's matrix.
            var grown = new GraphicsBuffer(GraphicsBuffer.Target.Structured, next * 3, 16);
            // The copy kernel moves existing float4s on the GPU, 64 per group: 16384 slots give
            // 49152 elements, 768 groups.
            if (s_o2w != null && s_slotTop > 0)
            {
                s_cs.SetBuffer(k_Copy, IdCopySrc, s_o2w);
                s_cs.SetBuffer(k_Copy, IdCopyDst, grown);
                s_cs.SetInt(IdCopyCount, s_slotTop * 3);
                s_cs.Dispatch(k_Copy, Mathf.Clamp(Mathf.CeilToInt(s_slotTop * 3 / 64f), 1, 65535), 1, 1);
            }
            Release(ref s_o2w);
            s_o2w = grown;
            // The visible list is recreated at one uint per slot; its old contents are not copied.
            Release(ref s_visible);
            s_visible = new GraphicsBuffer(GraphicsBuffer.Target.Structured, next, 4);
            s_slotCap = next;
            s_layoutDirty = true;
            // 52 B per slot: 48 B of matrix rows plus 4 B of visible index.
            EasyBakeLog.Debug(string.Format("[Indirect] grass: instance pool {0} slot(s) ({1:0.0} MB with the visible list)",
                next, next * 52 / 1048576f));
            return true;
        }

        /// <summary>
        /// Creates the fixed buffers once, with s_patch as the marker; rows are only allocated by
        /// Upload, which OnPreCull calls after this.
        /// </summary>
        private static void EnsureFixedBuffers()
        {
            if (s_patch != null) return;
            s_patch = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 64);
            // Zero-filled, so rows that were never written draw nothing.
            s_patch.SetData(new PatchGpu[MaxPatches]);
            s_state = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 8);
            s_draw = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxPatches, 8);
            // Both indirect-args and structured, so the kernels can write it and the draw can read
            // it.
            s_args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured, MaxKinds * ArgWords, 4);
            s_args.SetData(new uint[MaxKinds * ArgWords]);
            s_kindBase = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxKinds, 4);
            s_stats = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 2, 4);
            s_stats.SetData(s_statsZero);
            if (s_o2w == null) Grow(1 << 14);
        }

        // false: no room for the slots, the patch stays pending
        private static bool Upload(Patch p)
        {
            var r = p.R;
            // Retired or destroyed: nothing to upload, and the patch leaves the pending list.
            if (r == null || p.Retired) return true;
            if (p.Recycled) return true; // its array went back to the pool: the renderer writes a fresh one before drawing again
            // Capped at 1023, the scratch capacity.
            int count = Mathf.Min(F_Count.Invoke(r), 1023);
            var blades = F_Instances.Invoke(r);
            // a byte-identical re-upload keeps the previous slot contents
            ulong h = HashBlades(blades, count);
            // Counts as unchanged only if hash and count match and the current row and block still
            // fit that count.
            bool same = p.HasHash && h == p.Hash && count == p.Count && p.Row >= 0
                && (count == 0 || (p.Slot >= 0 && p.Class == ClassFor(count)));
            // The step gate's counters record whether re-uploads inside predicted areas really
            // kept the same blades.
            if (p.HasHash && InPredicted(r.transform.position))
            {
                EbmGrassStepGate.VerifyChecked++;
                if (h != p.Hash || count != p.Count) EbmGrassStepGate.VerifyDiffered++;
            }
            // Also unchanged flags and LOD distances: the row on the GPU is already correct.
            if (same && FlagsOf(r) == p.Flags && r.m_lodMinDistance == p.LodMin && r.m_lodMaxDistance == p.LodMax)
            {
                s_sameBlades++;
                return true;
            }
            p.Count = count;
            p.Hash = h;
            p.HasHash = true;
            // With no row free, the patch is counted over limit and leaves the pending list; it
            // comes back only when a later change marks it pending.
            if (AllocRow(p) < 0) { s_overLimit++; return true; }
            // The hash and count are already stored, so a repeat of the empty state is skipped
            // next time.
            if (count == 0)
            {
                // empty: contributes no range
                WriteRow(p, default(Vector4), 0);
                return true;
            }
            // No slot room: the caller keeps this patch pending and stops the flush for this
            // frame.
            if (!AllocSlots(p, count)) return false;
            // Half the mesh's bounds diagonal: a radius that holds the mesh under any rotation.
            float rad = r.m_mesh.bounds.extents.magnitude;
            var bmin = new Vector3(9.999999e6f, 9.999999e6f, 9.999999e6f);
            var bmax = -bmin;
            // Each blade adds a cube around its position of half-size (largest scale axis × rad):
            // a blade at (10, 0, 5) with scale (1, 2, 1) and rad 0.5 spans x 9..11, y -1..1, z
            // 4..6.
            for (int i = 0; i < count; i++)
            {
                var m = blades[i];
                s_rowsScratch[i * 3 + 0] = new Vector4(m.m00, m.m01, m.m02, m.m03);
                s_rowsScratch[i * 3 + 1] = new Vector4(m.m10, m.m11, m.m12, m.m13);
                s_rowsScratch[i * 3 + 2] = new Vector4(m.m20, m.m21, m.m22, m.m23);
                var c = new Vector3(m.m03, m.m13, m.m23);
                var ls = m.lossyScale; // largest scale axis times mesh radius
                float reach = Mathf.Max(Mathf.Max(ls.x, ls.y), ls.z) * rad;
                var e = new Vector3(reach, reach, reach);
                bmax = Vector3.Max(bmax, c + e);
                bmin = Vector3.Min(bmin, c - e);
            }
            // Writes count * 3 float4s at element Slot * 3 in one call.
            s_o2w.SetData(s_rowsScratch, 0, p.Slot * 3, count * 3);
            var center = (bmax + bmin) * 0.5f;
            // A sphere around the merged box: its centre, and the distance from the centre to a
            // corner as radius.
            WriteRow(p, new Vector4(center.x, center.y, center.z, Vector3.Distance(bmax, center)), count);
            s_uploads++;
            s_uploadedInst += count;
            return true;
        }

        // 64-bit FNV-1a over every blade's 12 used floats' bit patterns (count mixed in)
        private static ulong HashBlades(Matrix4x4[] m, int count)
        {
            ulong h = 0xcbf29ce484222325UL ^ (ulong)count;
            for (int i = 0; i < count; i++)
            {
                var x = m[i];
                h = Mix(h, x.m00); h = Mix(h, x.m01); h = Mix(h, x.m02); h = Mix(h, x.m03);
                h = Mix(h, x.m10); h = Mix(h, x.m11); h = Mix(h, x.m12); h = Mix(h, x.m13);
                h = Mix(h, x.m20); h = Mix(h, x.m21); h = Mix(h, x.m22); h = Mix(h, x.m23);
            }
            return h;
        }

        /// <summary>
        /// Overlays a float and a uint to read the float's bits without allocating.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits { [FieldOffset(0)] public float F; [FieldOffset(0)] public uint U; }
        /// <summary>
        /// One FNV-1a step on the float's raw bits, so 0 and -0 differ and identical bits always
        /// hash alike.
        /// </summary>
        private static ulong Mix(ulong h, float f)
        {
            var fb = new FloatBits { F = f };
            return (h ^ fb.U) * 1099511628211UL;
        }

        // areas where re-uploads are counted against the step gate's verification counters; entries expire after 10 s
        internal static void PredictSame(Vector3 c, float r) { if (s_predicted.Count > 64) s_predicted.RemoveAt(0); s_predicted.Add(new Vector4(c.x, c.z, r + 4f, Time.unscaledTime + 10f)); }
        /// <summary>
        /// True when the point lies inside the XZ square of any unexpired entry; expired entries
        /// are removed on the way.
        /// </summary>
        private static bool InPredicted(Vector3 p)
        {
            if (s_predicted.Count == 0) return false;
            float now = Time.unscaledTime;
            for (int i = s_predicted.Count - 1; i >= 0; i--)
            {
                var e = s_predicted[i];
                if (e.w < now) { s_predicted.RemoveAt(i); continue; }
                if (Mathf.Abs(p.x - e.x) <= e.z && Mathf.Abs(p.z - e.y) <= e.z) return true;
            }
            return false;
        }

        /// <summary>
        /// Example: LOD on, XZ distance off gives 2 | 8 = 10; bit 3 makes any taken non-empty row
        /// nonzero.
        /// </summary>
        private static uint FlagsOf(InstanceRenderer r) { return (r.m_useLod ? 2u : 0u) | (r.m_useXZLodDistance ? 4u : 0u) | 8u; }
        /// <summary>
        /// Writes one patch row from the renderer's current transform and LOD settings and records
        /// the written values for Sweep's comparison.
        /// </summary>
        private static void WriteRow(Patch p, Vector4 sphere, int count)
        {
            var r = p.R;
            var pos = r.transform.position;
            uint flags = FlagsOf(r);
            p.Flags = flags; p.LodMin = r.m_lodMinDistance; p.LodMax = r.m_lodMaxDistance;
            s_rowScratch[0] = new PatchGpu
            {
                Sphere = sphere,
                PosLodMin = new Vector4(pos.x, pos.y, pos.z, r.m_lodMinDistance),
                LodMax = new Vector4(r.m_lodMaxDistance, p.Gen, 0, 0),
                Flags = count > 0 ? flags : 0u, Count = (uint)count, Slot = (uint)Mathf.Max(0, p.Slot), Kind = (uint)p.Kind.Index,
            };
            s_patch.SetData(s_rowScratch, 0, p.Row, 1);
            p.Sphere = sphere;
            p.Kind.BoundsDirty = true;
            s_layoutDirty = true;
        }

        // recompute each kind's sub-range, its merged world bounds and its indirect arguments
        private static void Relayout()
        {
            // Capacities restart from 0; the bounds of only those kinds marked dirty are rebuilt.
            for (int i = 0; i < s_kindList.Count; i++) { s_kindList[i].Capacity = 0; s_kindList[i].BoundsSet = false; }
            foreach (var p in s_taken.Values)
            {
                var k = p.Kind;
                if (k == null || p.Count <= 0 || p.Retired) continue;
                k.Capacity += p.Count;
                // A clean kind keeps the World it already had.
                if (!k.BoundsDirty) continue;
                // Each patch sphere enters as a cube of side 2r.
                var b = new Bounds(new Vector3(p.Sphere.x, p.Sphere.y, p.Sphere.z), Vector3.one * (p.Sphere.w * 2f));
                if (!k.BoundsSet) { k.World = b; k.BoundsSet = true; }
                else k.World.Encapsulate(b);
            }
            for (int i = 0; i < s_kindList.Count; i++) s_kindList[i].BoundsDirty = false;
            // Running sum: capacities 300, 0 and 120 give bases 0, 300 and 300.
            int cursor = 0;
            for (int i = 0; i < s_kindList.Count; i++)
            {
                var k = s_kindList[i];
                k.Base = cursor; s_baseScratch[k.Index] = (uint)cursor;
                cursor += k.Capacity;
                var mesh = k.Mesh;
                if (mesh != null)
                {
                    // Submesh 0's index count, start and base vertex; instance count and start
                    // instance are written as 0.
                    s_argScratch[0] = mesh.GetIndexCount(0); s_argScratch[1] = 0; s_argScratch[2] = mesh.GetIndexStart(0); s_argScratch[3] = mesh.GetBaseVertex(0); s_argScratch[4] = 0;
                    s_args.SetData(s_argScratch, 0, k.Index * ArgWords, ArgWords);
                }
                // Rebound on every Relayout because Grow replaces both buffers, and Grow sets
                // s_layoutDirty.
                k.Props.SetBuffer(IdO2W, s_o2w);
                k.Props.SetBuffer(IdVisible, s_visible);
                k.Props.SetInteger(IdBase, k.Base);
            }
            // Writes only as many base entries as there are kinds.
            s_kindBase.SetData(s_baseScratch, 0, 0, s_kindList.Count);
            s_layoutDirty = false;
        }

        private static void HookCamera()
        {
            if (s_hooked) return;
            s_hooked = true;
            // Never unsubscribed; OnPreCull gates itself on s_on.
            Camera.onPreCull += OnPreCull;
        }

        /// <summary>
        /// The per-frame driver: checks, sweep, budgeted upload flush, relayout, GPU cull and
        /// draws.
        /// </summary>
        private static void OnPreCull(Camera cam)
        {
            // Only the main camera, and only once per frame.
            if (!s_on || cam == null || Time.frameCount == s_lastFrame) return;
            if (cam != Utils.GetMainCamera()) return;
            s_lastFrame = Time.frameCount;
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                if (!KeyOn) { Stop("key off"); return; }
                float now = Time.unscaledTime;
                // The foreign-owner check repeats every 30 s; a new owner stops the path.
                if (now >= s_nextForeign) { s_nextForeign = now + 30f; var f = ForeignOwner(); if (f != null) { Stop(f + " also patches InstanceRenderer"); return; } }
                EnsureFixedBuffers();
                // sweep before the flush so a change it finds is uploaded this frame
                if (now >= s_nextSweep) Sweep(now);
                // Budget in Stopwatch ticks from t0: 0.5 ms at 10,000,000 ticks per second is 5000
                // ticks.
                long deadline = t0 + (long)(UploadMs * Stopwatch.Frequency / 1000.0);
                int flushed = 0;
                // Patches before the one that fails are done; the failing patch stays at the
                // front.
                for (; flushed < s_pending.Count; flushed++)
                {
                    var p = s_pending[flushed];
                    p.Pending = false;
                    if (!Upload(p))
                    {
                        p.Pending = true;
                        break;
                    }
                    // UploadMs budget over the pending list
                    if (Stopwatch.GetTimestamp() >= deadline) { flushed++; break; }
                }
                if (flushed > 0) s_pending.RemoveRange(0, flushed);
                if (s_layoutDirty) Relayout();
                // With no kinds or no rows there is nothing to cull or draw.
                if (s_kindList.Count == 0 || s_rowHigh == 0) return;
                GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
                // Plane normal in xyz and distance in w, for the cull kernel.
                for (int i = 0; i < 6; i++) s_planes4[i] = new Vector4(s_planes[i].normal.x, s_planes[i].normal.y, s_planes[i].normal.z, s_planes[i].distance);
                var cp = cam.transform.position;
                s_cs.SetVectorArray(IdPlanes, s_planes4);
                // Camera position in xyz and frame delta time in w.
                s_cs.SetVector(IdCam, new Vector4(cp.x, cp.y, cp.z, Time.deltaTime));
                s_cs.SetInt(IdPatchCount, s_rowHigh); s_cs.SetInt(IdKindCount, s_kindList.Count);
                s_cs.SetBuffer(k_Clear, IdArgs, s_args); s_cs.SetBuffer(k_Clear, IdStats, s_stats);
                // Clear runs one group per 64 kinds, with at least one.
                s_cs.Dispatch(k_Clear, Mathf.Max(1, Mathf.CeilToInt(s_kindList.Count / 64f)), 1, 1);
                s_cs.SetBuffer(k_Cull, IdPatch, s_patch); s_cs.SetBuffer(k_Cull, IdState, s_state); s_cs.SetBuffer(k_Cull, IdDraw, s_draw); s_cs.SetBuffer(k_Cull, IdArgs, s_args); s_cs.SetBuffer(k_Cull, IdStats, s_stats);
                // Cull runs one group per 64 rows.
                s_cs.Dispatch(k_Cull, Mathf.CeilToInt(s_rowHigh / 64f), 1, 1);
                s_cs.SetBuffer(k_Expand, IdPatch, s_patch); s_cs.SetBuffer(k_Expand, IdDraw, s_draw); s_cs.SetBuffer(k_Expand, IdKindBase, s_kindBase); s_cs.SetBuffer(k_Expand, IdVisibleOut, s_visible);
                // Expand runs one group per row.
                s_cs.Dispatch(k_Expand, s_rowHigh, 1, 1);
                for (int i = 0; i < s_kindList.Count; i++)
                {
                    var k = s_kindList[i];
                    // Empty kinds and kinds whose mesh or materials were destroyed are not drawn.
                    if (k.Members <= 0 || k.Mesh == null || k.Clone == null || k.Source == null) continue;
                    var ren = new RenderParams(k.Clone) { motionVectorMode = MotionVectorGenerationMode.Camera, worldBounds = k.World, layer = s_layer, shadowCastingMode = k.Shadow, receiveShadows = true, matProps = k.Props, lightProbeUsage = LightProbeUsage.BlendProbes, reflectionProbeUsage = ReflectionProbeUsage.BlendProbes };
                    // Command index k.Index reads this kind's 5-word slot in s_args.
                    Graphics.RenderMeshIndirect(ren, k.Mesh, s_args, 1, k.Index);
                    s_draws++;
                    if (IndirectStats.SplitOn) IndirectStats.NoteSplitGrass(1);
                }
                MaybeProve(cam);
            }
            catch (Exception ex)
            {
                s_fault = true;
                Stop("threw: " + ex.GetType().Name + ": " + ex.Message); // a fault leaves the game's native path in place
            }
            finally
            {
                s_oursTicks += Stopwatch.GetTimestamp() - t0;
                s_oursFrames++;
                MaybeSay();
            }
        }

        // once a second: re-upload on count or flags/LOD changes, recycle stable arrays into the pool, and follow
        // material changes (a material no longer Custom/Grass hands its renderers back)
        private static void Sweep(float now)
        {
            s_nextSweep = now + 1f;
            foreach (var p in s_taken.Values)
            {
                var r = p.R;
                if (r == null || p.Pending || p.Retired) continue;
                // A changed count on a recycled renderer has no real array to upload, so the grass
                // there is reset for the game to rebuild; otherwise the patch is queued.
                if (F_Count.Invoke(r) != p.Count) { s_sweepCount++; if (p.Recycled) { if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(r.transform.position, 0.5f); s_recycleRebuilds++; } else { MarkPending(p); } p.StableSweeps = 0; continue; }
                // Flags or LOD distances changed: the row is rewritten even when the blades match.
                if (p.Row >= 0 && (FlagsOf(r) != p.Flags || r.m_lodMinDistance != p.LodMin || r.m_lodMaxDistance != p.LodMax)) { MarkPending(p); s_sweepFlags++; p.StableSweeps = 0; continue; }
                // an uploaded renderer's array goes to the pool and the renderer holds the sink until it writes again
                if (RecycleOn && !p.Recycled && p.Row >= 0 && p.HasHash)
                {
                    if (++p.StableSweeps < 1) continue;
                    var blades = F_Instances.Invoke(r);
                    // Only arrays of the constructor's length of 1024 are taken.
                    if (blades == null || blades.Length != 1024) continue;
                    // With the pool full the array is not kept, but the renderer still moves to
                    // the sink.
                    if (s_pool.Count < PoolCap) s_pool.Push(blades);
                    F_Instances.Invoke(r) = s_sink;
                    p.Recycled = true;
                    s_anyRecycled = true;
                    s_recycled++;
                }
            }
            // TrimPool also records the main thread on its first call, which lets Rent start
            // handing out pooled arrays.
            TrimPool(now);
            s_giveBack.Clear();
            for (int i = 0; i < s_kindList.Count; i++)
            {
                var k = s_kindList[i];
                if (k.Source == null || k.Clone == null) continue;
                int sig = Signature(k.Source);
                // A signature change re-tests the shader: IsGrass cached the old answer, so the
                // entry is dropped first.
                if (sig != k.Signature)
                {
                    k.Signature = sig;
                    s_isGrass.Remove(k.Source);
                    if (!IsGrass(k.Source))
                    {
                        // Collected here and handed back after the loop, because GiveBack removes
                        // entries from s_taken.
                        foreach (var p in s_taken.Values) if (p.Kind == k) s_giveBack.Add(p);
                        continue;
                    }

                    // Copies the source's new values; the indirect shader and the source's queue
                    // are then set again.
                    k.Clone.CopyPropertiesFromMaterial(k.Source);
                    k.Clone.shader = s_shader;
                    k.Clone.renderQueue = k.Source.renderQueue;
                }
            }
            foreach (var p in s_giveBack) GiveBack(p);
            if (s_giveBack.Count > 0)
                EasyBakeLog.Info(string.Format("[Indirect] grass: {0} renderer(s) handed back to the game: their material is no longer Custom/Grass", s_giveBack.Count));
        }

        // the blade count the game's own LOD would draw for this renderer at this camera position
        private static float VanillaTarget(InstanceRenderer r, Vector3 cam)
        {
            var pos = r.transform.position;
            float d = r.m_useXZLodDistance ? Utils.DistanceXZ(cam, pos) : Vector3.Distance(cam, pos);
            int n = F_Count.Invoke(r);
            return Mathf.Min((int)((1f - Utils.LerpStep(r.m_lodMinDistance, r.m_lodMaxDistance, d)) * n), n);
        }

        /// <summary>
        /// Every 30 s: logs averages when debug is on, then zeroes the counters. The first call
        /// only arms the timer.
        /// </summary>
        private static void MaybeSay()
        {
            float now = Time.unscaledTime;
            if (now < s_nextSay) return;
            if (s_nextSay > 0f && EasyBakeLog.DebugOn())
            {
                double ms = 1000.0 / Stopwatch.Frequency;
                // Average ms per frame: ticks × (1000 / Frequency) / frames.
                double v = s_vanillaFrames > 0 ? s_vanillaTicks * ms / s_vanillaFrames : 0;
                double o = s_oursFrames > 0 ? s_oursTicks * ms / s_oursFrames : 0;
                int seen = s_vanillaFrames > 0 ? s_vanillaRenderers / s_vanillaFrames : 0;
                long blades = 0;
                foreach (var p in s_taken.Values) if (!p.Retired) blades += p.Count;
                EasyBakeLog.Debug(string.Format("[Indirect] grass census 30 s: key {0}; vanilla InstanceRenderer pass {1:0.000} ms/frame over {2} renderer(s) on its list",
                        s_on ? "ON" : "off", v, seen)
                    + (s_on ? string.Format("; EBM: {0} grass renderer(s) taken in {1} kind(s) = {2} draw(s)/frame, {3} instance(s), uploads {4} ({5} inst), {6:0.000} ms/frame (uploads + dispatch + draws), pending {7}, over limit {8}, pool {9} slot(s) {10:0.0} MB",
                        s_taken.Count, s_kindList.Count, s_oursFrames > 0 ? s_draws / s_oursFrames : 0, blades, s_uploads, s_uploadedInst, o, s_pending.Count, s_overLimit, s_slotCap, s_slotCap * 52 / 1048576f)
                        + string.Format("; rebuilds carried {0} (fade + row kept), fresh {1}, carry {2}; re-uploads from the sweep: count {3}, flags/LOD {4}; given back (not Custom/Grass) {5}; casting renderers left to the game (no caster pass) {6}",
                            s_carried, s_fresh, CarryOn ? "on" : "off", s_sweepCount, s_sweepFlags, s_givenBack, s_stayedNoCaster)
                        + string.Format("; same-blades uploads skipped {0}; {1}", s_sameBlades, EbmGrassStepGate.Census())
                        + string.Format("; array recycle {0}{1}: recycled {2}, rented {3}, restored for a write {4}, patches rebuilt after a recycled write {5}, pool {6} ({7} KB)",
                            RecycleOn ? "on" : "off", s_ctorPatched ? "" : " (rent standing aside)", s_recycled, s_rented, s_restored, s_recycleRebuilds, s_pool.Count, s_pool.Count * 64)
                        : ""));
            }
            s_nextSay = now + 30f;
            s_vanillaTicks = s_oursTicks = 0;
            s_vanillaFrames = s_oursFrames = s_vanillaRenderers = s_draws = s_uploads = 0;
            s_uploadedInst = 0;
            s_sweepCount = s_sweepFlags = s_givenBack = s_fresh = s_carried = 0;
            s_recycleRebuilds = s_restored = s_rented = s_recycled = s_sameBlades = 0;
            EbmGrassStepGate.ClearCounts();
        }

        // every 30 s with debug logging: reads back what the GPU drew and compares it with what the game's own LOD
        // would have drawn for the same frame
        private static void MaybeProve(Camera cam)
        {
            if (s_proving || Time.unscaledTime < s_nextProve || !EasyBakeLog.DebugOn()) return;
            s_nextProve = Time.unscaledTime + 30f;
            s_proving = true;
            long blades = 0; int patches = 0, onScreen = 0;
            var camPos = cam.transform.position;
            foreach (var p in s_taken.Values)
            {
                var r = p.R;
                if (r == null || p.Retired || p.Count <= 0) continue;
                onScreen++;
                long b = r.m_useLod ? (long)VanillaTarget(r, camPos) : p.Count;
                if (b > 0) { patches++; blades += b; }
            }
            int vanillaList = InstanceRenderer.Instances.Count;
            // Reads the two stats uints, 8 bytes; a callback after Stop or with an error logs
            // nothing.
            AsyncGPUReadback.Request(s_stats, 2 * 4, 0, delegate (AsyncGPUReadbackRequest req)
            {
                s_proving = false;
                if (req.hasError || !s_on) return;
                var d = req.GetData<uint>();
                if (d.Length < 2) return;
                long dp = d[0], db = d[1];
                EasyBakeLog.Debug(string.Format("[Indirect] grass self-check: EBM drew {0} patch(es) / {1} blade(s); vanilla for the same frame {2} patch(es) / {3} blade(s) ", dp, db, patches, blades)
                    + string.Format("over {0} on-screen renderer(s) ({1:0.0} % patches, {2:0.0} % blades; standing still = 100 %); ",
                        onScreen, patches > 0 ? 100.0 * dp / patches : 100.0, blades > 0 ? 100.0 * db / blades : 100.0)
                    + string.Format("grass renderers still on vanilla's list {0}", vanillaList));
            });
        }

        /// <summary>
        /// Queues a taken renderer for upload after the game writes its blades.
        /// </summary>
        private static void Changed(InstanceRenderer r) { Patch p; if (s_on && r != null && s_taken.TryGetValue(r, out p)) MarkPending(p); }

        // the constructor's Matrix4x4[1024] comes from the pool when one is there (main thread only)
        private static Matrix4x4[] Rent(int length)
        {
            if (length == 1024 && s_on && s_pool.Count > 0 && Thread.CurrentThread.ManagedThreadId == s_mainThread && RecycleOn)
            {
                s_rented++;
                var a = s_pool.Pop();
                // Tracks the pool's lowest size since the last trim.
                if (s_pool.Count < s_poolLow) s_poolLow = s_pool.Count;
                return a;
            }
            return new Matrix4x4[length];
        }

        // every 10 s the pool drops half of its low-water mark (all of it with recycling off)
        private static void TrimPool(float now)
        {
            // First called from Sweep inside OnPreCull; until then Rent always allocates.
            if (s_mainThread < 0) s_mainThread = Thread.CurrentThread.ManagedThreadId;
            if (now < s_nextTrim) return;
            s_nextTrim = now + 10f;
            int n = !RecycleOn ? s_pool.Count : (s_poolLow == int.MaxValue ? s_pool.Count : s_poolLow) / 2;
            for (int i = 0; i < n && s_pool.Count > 0; i++) s_pool.Pop();
            s_poolLow = s_pool.Count;
        }

        // before the game writes into a recycled renderer: give it a real array again; a write that keeps the old
        // blades has them rebuilt
        private static void Restore(InstanceRenderer r, bool keepsOldBlades)
        {
            Patch p;
            if (r == null || !s_taken.TryGetValue(r, out p) || !p.Recycled) return;
            F_Instances.Invoke(r) = Rent(1024);
            p.Recycled = false; p.StableSweeps = 0; p.HasHash = false;
            s_restored++;
            // SetInstance passes true: the fresh array lacks the blades the renderer had, so the
            // grass at its position is reset.
            if (keepsOldBlades && ClutterSystem.instance != null) { ClutterSystem.instance.ResetGrass(r.transform.position, 0.5f); s_recycleRebuilds++; }
        }

        // world unloaded: hand everything back and reset
        internal static void Shutdown() { try { if (s_on) Stop("world unloaded"); else ReleaseAll(); } catch { } }

        // times the game's own InstanceRenderer pass and starts the GPU path once the key is on
        [HarmonyPatch(typeof(MonoUpdatersExtra), "CustomUpdate")]
        private static class MonoUpdaters_InstanceRendererPass
        {
            /// <summary>
            /// Only the InstanceRenderer list is timed.
            /// </summary>
            private static void Prefix(List<IMonoUpdater> source)
            {
                if (source == InstanceRenderer.Instances) s_passStart = Stopwatch.GetTimestamp();
            }

            /// <summary>
            /// Adds the pass's time and list size to the census; while off, this is also where
            /// TryStart is retried.
            /// </summary>
            private static void Postfix(List<IMonoUpdater> source)
            {
                if (source != InstanceRenderer.Instances || s_passStart == 0) return;
                s_vanillaTicks += Stopwatch.GetTimestamp() - s_passStart;
                s_vanillaFrames++;
                s_vanillaRenderers += source.Count;
                s_passStart = 0;
                if (!s_on)
                {
                    MaybeSay();
                    if (KeyOn && !s_fault) TryStart();
                }
            }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "OnEnable")]
        private static class InstanceRenderer_OnEnable
        {
            /// <summary>
            /// Exceptions are only logged at debug level, so the game's OnEnable still completes.
            /// </summary>
            private static void Postfix(InstanceRenderer __instance) { try { if (s_on) Take(__instance); } catch (Exception e) { EasyBakeLog.Debug("[Indirect] grass take threw: " + e.Message); } }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "OnDisable")]
        private static class InstanceRenderer_OnDisable
        {
            /// <summary>
            /// Forget, not GiveBack: a disabled renderer does not go back on the list.
            /// </summary>
            private static void Postfix(InstanceRenderer __instance) { try { if (s_on) Forget(__instance); } catch (Exception e) { EasyBakeLog.Debug("[Indirect] grass forget threw: " + e.Message); } }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "Clear")]
        private static class InstanceRenderer_Clear
        {
            /// <summary>
            /// The postfixes below queue an upload after each write; the matching prefixes further
            /// down first give a recycled renderer a real array.
            /// </summary>
            private static void Postfix(InstanceRenderer __instance) { Changed(__instance); }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstance")]
        private static class InstanceRenderer_SetInstance
        {
            private static void Postfix(InstanceRenderer __instance) { Changed(__instance); }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstances")]
        private static class InstanceRenderer_SetInstances
        {
            private static void Postfix(InstanceRenderer __instance) { Changed(__instance); }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstancesBillboard")]
        private static class InstanceRenderer_SetInstancesBillboard
        {
            private static void Postfix(InstanceRenderer __instance) { Changed(__instance); }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "Clear")]
        private static class InstanceRenderer_Clear_Restore
        {
            /// <summary>
            /// Clear, SetInstances and SetInstancesBillboard pass false: no rebuild is requested
            /// after the restore.
            /// </summary>
            private static void Prefix(InstanceRenderer __instance) { Restore(__instance, false); }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstance")]
        private static class InstanceRenderer_SetInstance_Restore
        {
            private static void Prefix(InstanceRenderer __instance) { Restore(__instance, true); }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstances")]
        private static class InstanceRenderer_SetInstances_Restore
        {
            private static void Prefix(InstanceRenderer __instance) { Restore(__instance, false); }
        }

        [HarmonyPatch(typeof(InstanceRenderer), "SetInstancesBillboard")]
        private static class InstanceRenderer_SetInstancesBillboard_Restore
        {
            private static void Prefix(InstanceRenderer __instance) { Restore(__instance, false); }
        }

        // the constructor's one `new Matrix4x4[]` is routed through Rent; any other count leaves the constructor as it is
        [HarmonyPatch(typeof(InstanceRenderer), MethodType.Constructor)]
        private static class InstanceRenderer_Ctor
        {
            [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                var src = new List<CodeInstruction>(code);
                var clone = new List<CodeInstruction>(src.Count);
                foreach (var i in src) clone.Add(i.Clone());
                var rent = AccessTools.Method(typeof(EbmIndirectGrass), nameof(EbmIndirectGrass.Rent));
                int done = 0;
                for (int i = 0; i < clone.Count; i++)
                    if (clone[i].opcode == OpCodes.Newarr && clone[i].operand is Type && (Type)clone[i].operand == typeof(Matrix4x4))
                    { clone[i] = new CodeInstruction(OpCodes.Call, rent) { labels = clone[i].labels, blocks = clone[i].blocks }; done++; }
                s_ctorPatched = done == 1;
                // Anything other than exactly one allocation leaves the constructor unchanged;
                // pooled arrays are then only dropped, never rented.
                if (done != 1)
                {
                    EasyBakeLog.Info(string.Format("[Indirect] grass array recycle: InstanceRenderer's constructor has {0} Matrix4x4 allocation(s) left (another mod already rents them, or a game change); EBM's rent stands aside, arrays given back to the pool are only released", done));
                    return src;
                }
                return clone;
            }
        }
    }
}
