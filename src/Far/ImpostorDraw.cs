/*
 * Draws the far-away crowd every frame from data that stays on the GPU. A per-frame hook first
 * checks the world, the camera and the GPU. It then steps the baker, pool and hand-off, grows the
 * buffers, reads the snow amount, runs the cull compute shader and submits the indirect draws.
 * Per-kind parameters are re-uploaded only when flagged dirty, and mid-LOD survivors share one
 * buffer split into per-kind segments by a prefix sum of instance counts. A periodic asynchronous
 * read-back feeds a 30-second log line, and Stop releases every GPU resource and marks everything
 * dirty so the next start rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Level 3: the crowd of tens of thousands, drawn as <b>one
    /// indirect instanced call a frame</b> for the impostors, plus one per
    /// drawn mid-LOD part.
    ///
    /// The per-instance data stays in GPU buffers, the visibility test runs as
    /// a compute shader that fills the argument buffers of
    /// <see cref="Graphics.RenderMeshIndirect"/>, and the CPU never enumerates
    /// an instance.
    ///
    /// Read alongside <see cref="ImpostorEngine"/>, <see cref="ImpostorKinds"/>,
    /// <see cref="ImpostorPool"/> and <see cref="ImpostorAtlas"/>.
    /// </summary>
    internal static class ImpostorDraw
    {
        /// <summary>
        /// Byte size of one KindGpu entry: five Vector4 fields of 16 bytes each give 80, so this
        /// must change whenever a field is added to or removed from KindGpu.
        /// </summary>
        private const int KindStride = 80;

        /// <summary>
        /// True from the first frame that passes every check until Stop; Late uses it to decide
        /// whether a failed check needs a Stop and whether to raise the engine's ready event.
        /// </summary>
        internal static bool Running;

        /// <summary>
        /// Guards Ensure so the hook is registered with FarRunner only once.
        /// </summary>
        private static bool s_registered;

        // Kinds re-upload only when the registry changed; the impostor
        // survivors buffer is rebuilt only when the pool was resized.
        private static bool s_kindsDirty = true;
        private static bool s_poolDirty = true;

        /// <summary>
        /// Set once the "on" line has been logged; Stop clears it so the line is logged again after
        /// a restart.
        /// </summary>
        private static bool s_saidOn;
        /// <summary>
        /// The reason the last CanRun check failed, or null when it passed; CanRun compares against
        /// it so that only a change in the reason is logged.
        /// </summary>
        private static string s_downWhy;
        /// <summary>
        /// Unscaled time before which CanRun reuses its last verdict instead of checking again.
        /// </summary>
        private static float s_nextDownCheck;

        // ----- GPU state (released when it stops) -----
        private static ComputeBuffer s_kindsBuf;      // ImpKind
        /// <summary>
        /// Sized to the pool capacity; the cull shader writes the indices of instances kept as
        /// impostor cards here, capped by _ImpCap.
        /// </summary>
        private static ComputeBuffer s_impVisible;    // impostor survivors
        /// <summary>
        /// One segment per kind with drawn mid-LOD parts; segment starts come from s_midBase and
        /// lengths from s_midCap.
        /// </summary>
        private static ComputeBuffer s_midVisible;    // mid-LOD survivors, per-kind bases
        private static ComputeBuffer s_midCount;      // uint per kind
        private static ComputeBuffer s_midBase;       // uint per kind
        private static ComputeBuffer s_midCap;        // uint per kind, the offsets' ceiling
        private static ComputeBuffer s_midParts;      // uint4 per drawn part
        /// <summary>
        /// Indirect arguments for the single impostor draw; the second uint is the instance count
        /// the cull pass writes and ReadBack reads.
        /// </summary>
        private static GraphicsBuffer s_impArgs;      // 5 uints
        private static GraphicsBuffer s_midArgs;      // 5 uints × parts drawn
        // Their read-back, seen a few frames later (ReadBack).
        private static int s_seenImp = -1;
        private static int s_seenMid = -1;
        private static int s_seenFrame;
        /// <summary>
        /// Set while a pair of read-back requests is in flight; only the second request's callback
        /// clears it, so a new pair is not issued before the old one finishes.
        /// </summary>
        private static bool s_readPending;
        private static uint[] s_midCountRead = new uint[0];
        private static string s_readWhy;
        // Each drawn mid-LOD part has its own args buffer, so RenderMeshIndirect
        // always reads offset 0.
        private static readonly List<GraphicsBuffer> s_partArgs = new List<GraphicsBuffer>();
        /// <summary>
        /// One single-entry copy of each part's uint4 from s_midParts, bound to the fill kernel so
        /// each dispatch fills exactly one part's args.
        /// </summary>
        private static readonly List<ComputeBuffer> s_partOne = new List<ComputeBuffer>();


        /// <summary>
        /// The drawn mid-LOD parts in draw order; index i lines up with s_midMpbs[i], s_partArgs[i]
        /// and s_partOne[i].
        /// </summary>
        private static readonly List<(ImpostorKinds.Kind, ImpostorKinds.MidPart)> s_midList
            = new List<(ImpostorKinds.Kind, ImpostorKinds.MidPart)>();

        private static readonly List<MaterialPropertyBlock> s_midMpbs = new List<MaterialPropertyBlock>();

        /// <summary>
        /// Scratch arrays reused every frame for the camera frustum, so the cull does not allocate.
        /// </summary>
        private static readonly Plane[] s_planes = new Plane[6];
        private static readonly Vector4[] s_planeVec = new Vector4[6];
        private static readonly Stopwatch s_sw = new Stopwatch();

        /// <summary>
        /// The kept-snow count last logged; -1 forces the first upload to log.
        /// </summary>
        private static int s_saidSkipSnow = -1;
        private static readonly List<string> s_keepSnowNames = new List<string>();

        /// <summary>
        /// Layout of one kinds-buffer entry; the field order and sizes must match the cull and draw
        /// shaders' reading of _ImpKinds.
        /// </summary>
        private struct KindGpu
        {
            public Vector4 CentreRadius;
            public Vector4 Params;
            public Vector4 CutA;
            public Vector4 CutB;
            public Vector4 Look;
        }

        private static Material s_impMat;
        private static MaterialPropertyBlock s_impMpb;
        private static Mesh s_quad;

        /// <summary>
        /// Kernel indices of the cull shader, looked up once when the material is first made.
        /// </summary>
        private static int kClear;
        private static int kCull;
        private static int kFill;

        // Spent, so the log can say what the frame costs and whether that moved.
        private static double s_cullMs;
        private static double s_drawMs;
        private static int s_frames;
        private static float s_nextLog;
        /// <summary>
        /// Last snow amount and whether the world snow source answered; both are refreshed every
        /// two seconds by Snow.
        /// </summary>
        private static float s_snow;
        private static bool s_vedrSnow;
        private static float s_nextSnow;

        /// <summary>
        /// Hooks Late into the far runner; repeated calls do nothing.
        /// </summary>
        internal static void Ensure()
        {
            if (s_registered)
            {
                return;
            }
            s_registered = true;
            FarRunner.Register("FarImpostors", null, Late, false);
        }

        /// <summary>A prefab arrived as Light (or whether that finished).</summary>
        internal static void KindsChanged()
        {
            // Only marks the kinds buffer dirty; the upload happens in the next frame's Buffers
            // call.
            s_kindsDirty = true;
        }

        /// <summary>The instance pool was resized.</summary>
        internal static void PoolResized()
        {
            // Only marks the survivors buffer for rebuilding in the next frame's Buffers call.
            s_poolDirty = true;
        }

        // ------------------------------------------------------------------
        // The hook
        // ------------------------------------------------------------------
        private static void Late()
        {
            // Leaving the world or switching the engine off stops everything; with no world this
            // branch runs every frame, but Stop logs only when there was still something to
            // release.
            if (!ImpostorEngine.Live() || !ImpostorEngine.Enabled
                || ZNet.instance == null || ZNetScene.instance == null)
            {
                if (Running || ZNet.instance == null)
                {
                    // The reason string matters: "world unloaded" also clears the kinds and
                    // atlases in Stop, while "turned off" keeps them for a later restart.
                    Stop(ZNet.instance == null ? "world unloaded" : "turned off");
                }
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            if (!CanRun(cam))
            {
                if (Running)
                {
                    Stop("stood down: " + s_downWhy);
                }
                return;
            }

            if (!Running)
            {
                Running = true;
                // Raised once per start, on the first frame that passes every check, not every
                // frame.
                ImpostorEngine.RaiseReady();
            }

            // These steps run even when nothing can be drawn yet, so baking and uploads make
            // progress while the atlases settle.
            ImpostorKinds.PollSignatures();
            ImpostorBaker.Step();
            ImpostorPool.Upload();
            ImpostorHandOff.Tick();
            if (ImpostorPool.Buffer == null || ImpostorAtlas.Current == null)
            {
                // The atlases are still settling; there is nothing to draw with.
                return;
            }

            // Waits for at least one kind, so the "on" line has a count worth reporting.
            if (!s_saidOn && ImpostorKinds.Count > 0)
            {
                s_saidOn = true;
                SayOn();
            }

            // The cull timing includes the buffer and snow upkeep; Buffers must run before Cull
            // because Cull binds the buffers it creates or regrows.
            s_sw.Restart();
            Buffers();
            Snow();
            Cull(cam);
            s_cullMs += s_sw.Elapsed.TotalMilliseconds;
            s_sw.Restart();
            Draw(cam);
            s_drawMs += s_sw.Elapsed.TotalMilliseconds;

            s_frames++;
            // s_nextLog starts at 0, so the first drawn frame reports at once and later reports
            // follow every 30 seconds.
            if (Time.unscaledTime >= s_nextLog)
            {
                s_nextLog = Time.unscaledTime + 30f;
                Report();
            }
        }

        /// <summary>
        /// Returns true when compute shaders, instancing, the shader assets and a deferred main
        /// camera are all available, and records the first failing reason in s_downWhy.
        /// </summary>
        private static bool CanRun(Camera cam)
        {
            // The verdict is remembered for 5 s, so the checks below do not
            // run every frame.
            if (s_downWhy == null && Time.unscaledTime < s_nextDownCheck)
            {
                // Example: a check passes at t=10, so frames up to t=15 return true here without
                // checking again; a failed check likewise keeps returning false until its 5 s run
                // out.
                return true;
            }
            if (Time.unscaledTime < s_nextDownCheck)
            {
                return false;
            }
            // The first call always checks, because s_nextDownCheck starts at 0.
            s_nextDownCheck = Time.unscaledTime + 5f;

            string why = null;
            if (!SystemInfo.supportsComputeShaders)
            {
                why = "this GPU has no compute shaders";
            }
            else if (!SystemInfo.supportsInstancing)
            {
                why = "this GPU has no instancing";
            }
            else if (!ImpostorAssets.Ready())
            {
                why = ImpostorAssets.Why;
            }
            else if (cam.actualRenderingPath != RenderingPath.DeferredShading)
            {
                // The impostor shader writes the G-buffer the game lights from.
                why = string.Format("the main camera renders {0}, not deferred", cam.actualRenderingPath);
            }

            // Logs on a change only: going down, changing reason, or recovering after a recorded
            // reason.
            if (why != s_downWhy)
            {
                if (why != null)
                {
                    EasyBakeLog.Info("[FarImpostors] stands down: " + why);
                }
                else if (s_downWhy != null)
                {
                    EasyBakeLog.Info("[FarImpostors] can draw again (" + s_downWhy + " no longer applies)");
                }
                s_downWhy = why;
            }
            return why == null;
        }

        private static void SayOn()
        {
            // Only logs; nothing here changes state.
            int cached = ImpostorBaker.FromCache;
            EasyBakeLog.Info("[FarImpostors] " + string.Format(
                "on: {0} kind(s), sharpness {1} ({2} px a view), mid-LOD trees {3}, reach {4:0} m; atlases bake in the background ({5} read from the disk cache so far)",
                ImpostorKinds.Count, ImpostorEngine.SharpnessNow, ImpostorAtlas.PxPerView(ImpostorEngine.SharpnessNow),
                ImpostorEngine.MidLodOn ? "on" : "off", ImpostorEngine.Distance, cached));
        }

        // ------------------------------------------------------------------
        // Buffers and the indirect arguments
        // ------------------------------------------------------------------
        private static void Buffers()
        {
            // At least 1, so buffers and dispatch sizes stay valid before any kind exists.
            int kinds = Math.Max(1, ImpostorKinds.Count);

            // First-time setup: the material, quad mesh, kernel indices and impostor args buffer
            // are created together and released together in Stop.
            if (s_impMat == null)
            {
                s_impMat = new Material(ImpostorAssets.Impostor)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    enableInstancing = true,
                };
                s_impMpb = new MaterialPropertyBlock();
                s_quad = MakeQuad();
                ComputeShader cs = ImpostorAssets.Cull;
                kClear = cs.FindKernel("ClearArgs");
                kCull = cs.FindKernel("Cull");
                kFill = cs.FindKernel("FillMidArgs");
                s_impArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured, 5, sizeof(uint))
                { name = "GalreLio_FarImpArgs" };
            }

            // Grows only, with a floor of 16 entries; example: 20 kinds replace a 16-entry buffer
            // with a 20-entry one, and then the kinds must be uploaded again.
            if (s_kindsBuf == null || s_kindsBuf.count < kinds)
            {
                s_kindsBuf?.Release();
                s_kindsBuf = new ComputeBuffer(Math.Max(16, kinds), KindStride) { name = "GalreLio_FarKinds" };
                s_kindsDirty = true;
            }

            // The bundle's near models arrive a few seconds in; a kind already
            // uploaded must learn about them.
            if (FarBundleTrees.NearChanged())
            {
                s_kindsDirty = true;
            }
            if (s_kindsDirty)
            {
                UploadKinds(kinds);
                s_kindsDirty = false;
                // A kinds upload forces the mid-LOD segments to be rebuilt as well, since which
                // kinds have drawn parts may have changed.
                ImpostorPool.CountsChanged = true;
            }

            // Rebuilt on a resize signal or when the pool outgrew it; it must hold one slot per
            // pool instance, because _ImpCap is this buffer's count.
            if (s_poolDirty || s_impVisible == null || s_impVisible.count < ImpostorPool.Capacity)
            {
                s_impVisible?.Release();
                s_impVisible = new ComputeBuffer(Math.Max(1, ImpostorPool.Capacity), sizeof(uint)) { name = "GalreLio_FarImpVisible" };
                s_poolDirty = false;
            }

            // Rebuilds the mid-LOD segments and per-part args whenever the per-kind instance
            // counts change; this flag is also set by a kinds upload.
            if (ImpostorPool.CountsChanged)
            {
                MidSegments(kinds);
                ImpostorPool.CountsChanged = false;
            }
        }

        private static void UploadKinds(int kinds)
        {
            // Sized to the whole buffer, so entries for unused ids upload as zeros; each kind is
            // written at its own Id.
            KindGpu[] arr = new KindGpu[s_kindsBuf.count];
            int keptSnow = 0;
            s_keepSnowNames.Clear();
            foreach (ImpostorKinds.Kind k in ImpostorKinds.All)
            {
                // A kind baked with the live snow on already holds the season
                // in its card; applying it again at draw time would double it.
                // Bakes without it keep the altitude term.
                bool bakeSnow = BakeHoldsSeason(k);
                if (bakeSnow)
                {
                    keptSnow++;
                }
                else if (s_keepSnowNames.Count < 12)
                {
                    s_keepSnowNames.Add(k.Name);
                }

                // Only a kind with an atlas slice that was not refused gets a reach; the others
                // get 0 in Params.x.
                bool drawn = k.HasSlice && k.State != ImpostorKinds.State.Refused;
                float[] c = k.Cutoffs;
                // Look.x is the season term's gate (1 → on → legacy bake), so it
                // must be 0 for a bake that holds the season itself.
                arr[k.Id] = new KindGpu
                {
                    CentreRadius = new Vector4(k.Bounds.center.x, k.Bounds.center.y, k.Bounds.center.z, k.Radius),
                    Params = new Vector4(
                        drawn ? ImpostorKinds.ReachOf(k) : 0f,
                        NearOrDistant(k),
                        k.Options.ReachScale,
                        ImpostorAtlas.Current != null ? ImpostorAtlas.Current.Size : 1024),
                    CutA = new Vector4(c[0], c[1], c[2], c[3]),
                    CutB = new Vector4(c[4], c[5], c[6], c[7]),
                    Look = new Vector4(bakeSnow ? 0f : 1f, 0f, 0f, 0f),
                };
            }
            s_kindsBuf.SetData(arr);
            // Logs only when the number of kinds that skip draw-time snow changes, so a re-upload
            // with the same result stays quiet.
            if (keptSnow != s_saidSkipSnow)
            {
                s_saidSkipSnow = keptSnow;
                EasyBakeLog.Info(string.Format(
                    "[FarImpostors] {0} of {1} kind(s) skip draw-time season snow: their bake already holds the season look (live materials with snow on; 1.2.529); keep it (no snow in their materials): {2} (1.2.531)",
                    keptSnow,
                    ImpostorKinds.Count,
                    s_keepSnowNames.Count > 0
                        ? string.Join(", ", s_keepSnowNames) + (ImpostorKinds.Count - keptSnow > s_keepSnowNames.Count ? ", …" : "")
                        : "none"));
            }
        }

        /// <summary>
        /// Does this kind's bake hold the world's season look? True when one of
        /// its materials has <c>_AddSnow</c> switched on or any keyword with
        /// SNOW in its name enabled.
        /// </summary>
        private static bool BakeHoldsSeason(ImpostorKinds.Kind k)
        {
            // Stops at the first material that shows snow, so the order of parts and materials
            // does not change the answer.
            foreach (var p in k.Parts)
            {
                foreach (Material m in p.Materials)
                {
                    if (m == null || m.shader == null)
                    {
                        continue;
                    }
                    int idx = m.shader.FindPropertyIndex("_AddSnow");
                    if (idx >= 0)
                    {
                        ShaderPropertyType t = m.shader.GetPropertyType(idx);
                        // Only a float or range property counts, and only above 0.5, so a value of
                        // 0 or 1 reads as off or on.
                        if ((t == ShaderPropertyType.Float || t == ShaderPropertyType.Range) && m.GetFloat("_AddSnow") > 0.5f)
                        {
                            return true;
                        }
                    }
                    foreach (string kw in m.shaderKeywords)
                    {
                        // A case-insensitive substring match, so any keyword containing "snow"
                        // counts.
                        if (kw.IndexOf("SNOW", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>Negative (the near range in metres) for a bundle kind that has one; otherwise 1 for distant kinds, 0 for the rest.</summary>
        private static float NearOrDistant(ImpostorKinds.Kind k)
        {
            // Example: a bundle kind with a 40 m near range returns -40; a bundle kind with no
            // near range falls through to the 1-or-0 code.
            if (k.Owner == "EBM-bundle")
            {
                float hole = FarBundleTrees.NearMetres(k.Id);
                if (hole > 0f)
                {
                    return -hole;
                }
            }
            return k.Options.Distant ? 1f : 0f;
        }

        /// <summary>
        /// The mid-LOD's draws: one per drawn part of every kind that has
        /// them. Their offsets are a prefix sum of the counts.
        ///
        /// Parts that are <see cref="ImpostorKinds.MidPart.Off"/> get no draw,
        /// and a kind with no drawn part claims no segment.
        /// </summary>
        private static void MidSegments(int kinds)
        {
            // Every call rebuilds the list and offsets from scratch; bases and caps stay 0 for
            // kinds that claim no segment.
            s_midList.Clear();
            uint[] bases = new uint[kinds];
            uint[] caps = new uint[kinds];
            uint total = 0;

            // With the mid-LOD off or its shader asset absent, the list stays empty and the
            // buffers below are still sized, so the cull and fill kernels always have something
            // bound.
            bool any = ImpostorEngine.MidLodOn && ImpostorAssets.Mid != null;
            if (any)
            {
                foreach (ImpostorKinds.Kind k in ImpostorKinds.All)
                {
                    // Kinds whose Id is outside the pool's count array are skipped, so KindCounts
                    // is never indexed out of range.
                    if (k.Mid.Count == 0 || k.Id >= ImpostorPool.KindCounts.Length)
                    {
                        continue;
                    }
                    // The kind is drawn only if at least one part is.
                    int drawn = 0;
                    foreach (ImpostorKinds.MidPart p in k.Mid)
                    {
                        if (!p.Off)
                        {
                            drawn++;
                        }
                    }
                    if (drawn == 0)
                    {
                        continue;
                    }
                    // Negative counts are treated as 0, and a kind with no live instances claims
                    // no segment.
                    uint n = (uint)Math.Max(0, ImpostorPool.KindCounts[k.Id]);
                    if (n == 0)
                    {
                        continue;
                    }
                    // Prefix sum example: kind A with 100 instances gets base 0, a kind with all
                    // parts off is skipped, and kind C with 50 gets base 100, making the total
                    // 150.
                    bases[k.Id] = total;
                    caps[k.Id] = n;
                    total += n;
                    foreach (ImpostorKinds.MidPart p in k.Mid)
                    {
                        if (!p.Off)
                        {
                            s_midList.Add((k, p));
                        }
                    }
                }
            }

            // The survivors buffer holds one slot per instance of every kind that has a segment,
            // since in the worst case all of them survive.
            Realloc(ref s_midVisible, (int)Math.Max(1, total), sizeof(uint), ComputeBufferType.Default, "GalreLio_FarMidVisible");
            Realloc(ref s_midCount, kinds, sizeof(uint), ComputeBufferType.Default, "GalreLio_FarMidCount");
            Realloc(ref s_midBase, kinds, sizeof(uint), ComputeBufferType.Default, "GalreLio_FarMidBase");
            s_midBase.SetData(bases);
            Realloc(ref s_midCap, kinds, sizeof(uint), ComputeBufferType.Default, "GalreLio_FarMidCap");
            s_midCap.SetData(caps);
            int parts = Math.Max(1, s_midList.Count);
            Realloc(ref s_midParts, parts, 4 * sizeof(uint), ComputeBufferType.Default, "GalreLio_FarMidParts");
            // Each part is four uints: the kind id, then the submesh's index count, index start
            // and base vertex, which are the values the fill kernel needs to write that part's
            // draw arguments.
            uint[] part = new uint[parts * 4];
            for (int i = 0; i < s_midList.Count; i++)
            {
                var (k, p) = s_midList[i];
                part[i * 4 + 0] = (uint)k.Id;
                part[i * 4 + 1] = p.Mesh.GetIndexCount(p.SubMesh);
                part[i * 4 + 2] = p.Mesh.GetIndexStart(p.SubMesh);
                part[i * 4 + 3] = p.Mesh.GetBaseVertex(p.SubMesh);
            }
            s_midParts.SetData(part);
            // One 5-uint block per drawn part, each its own so the indirect
            // draw reads offset 0.
            ReallocArgs(ref s_midArgs, parts * 5, "GalreLio_FarMidArgs");

            // The per-part property blocks and buffers only grow; entries past s_midList.Count
            // stay allocated but unused until Stop clears them.
            while (s_midMpbs.Count < s_midList.Count)
            {
                s_midMpbs.Add(new MaterialPropertyBlock());
            }
            while (s_partArgs.Count < s_midList.Count)
            {
                int i = s_partArgs.Count;
                s_partArgs.Add(new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured, 5, sizeof(uint))
                    { name = "GalreLio_FarMidArgs_" + i });
                s_partOne.Add(new ComputeBuffer(1, 4 * sizeof(uint)) { name = "GalreLio_FarMidPart_" + i });
            }
            uint[] one = new uint[4];
            for (int i = 0; i < s_midList.Count; i++)
            {
                // Copies part i's four uints into its own single-entry buffer.
                Array.Copy(part, i * 4, one, 0, 4);
                s_partOne[i].SetData(one);
            }
        }

        /// <summary>
        /// Grows only: a buffer already large enough is kept even if fewer entries are needed, and
        /// a new one has at least one entry.
        /// </summary>
        private static void Realloc(ref ComputeBuffer b, int count, int stride,
            ComputeBufferType type, string name)
        {
            if (b != null && b.count >= count)
            {
                return;
            }
            b?.Release();
            b = new ComputeBuffer(Math.Max(1, count), stride, type) { name = name };
        }

        /// <summary>
        /// The same grow-only rule for an indirect-args buffer counted in uints.
        /// </summary>
        private static void ReallocArgs(ref GraphicsBuffer b, int count, string name)
        {
            if (b != null && b.count >= count)
            {
                return;
            }
            b?.Release();
            b = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured, Math.Max(1, count), sizeof(uint))
            { name = name };
        }

        // ------------------------------------------------------------------
        // The weather, read every two seconds
        // ------------------------------------------------------------------
        private static void Snow()
        {
            // Throttles the snow query to once every two seconds of unscaled time; Draw reuses the
            // stored values in between.
            if (Time.unscaledTime < s_nextSnow)
            {
                return;
            }
            s_nextSnow = Time.unscaledTime + 2f;
            // The return value says whether the world snow source answered; Draw turns it into the
            // altitude-snow switch.
            s_vedrSnow = VedrSnow(out s_snow);
        }

        /// <summary>Vedr's snow amount for the cards.</summary>
        private static bool VedrSnow(out float amount)
        {
            // Delegates to the shared helper FarSnow.WorldAmount.
            return FarSnow.WorldAmount(out amount);
        }

        // ------------------------------------------------------------------
        // Cull and count
        // ------------------------------------------------------------------
        private static void Cull(Camera cam)
        {
            ComputeShader cs = ImpostorAssets.Cull;

            // Frustum, six planes.
            GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
            for (int i = 0; i < 6; i++)
            {
                // Packs each plane as normal xyz plus distance, the form the shader's _Planes
                // array is given in.
                s_planeVec[i] = new Vector4(s_planes[i].normal.x, s_planes[i].normal.y, s_planes[i].normal.z, s_planes[i].distance);
            }

            int kinds = Math.Max(1, ImpostorKinds.Count);
            cs.SetVector("_WorldSpaceCameraPos", cam.transform.position);
            cs.SetFloat("_ImpDistance", ImpostorEngine.Distance);
            cs.SetVectorArray("_Planes", s_planeVec);
            cs.SetFloat("_Margin", 15f);
            // A mid distance of 0 is passed when nothing mid-LOD can be drawn.
            cs.SetFloat("_MidDistance", ImpostorEngine.MidLodOn && s_midList.Count > 0 ? ImpostorEngine.MidDistance : 0f);
            // HighWater is the number of pool slots the cull scans, which can be lower than the
            // pool's capacity.
            cs.SetInt("_Count", ImpostorPool.HighWater);
            cs.SetInt("_ImpCap", s_impVisible.count);
            cs.SetInt("_KindCount", ImpostorKinds.Count);
            cs.SetInt("_PartCount", s_midList.Count);
            // The sliding dither window, which keeps the stipple still on the ground.
            cs.SetInts("_MaskOrigin", new int[] { ImpostorHandOff.Origin.x, ImpostorHandOff.Origin.y });

            cs.SetBuffer(kClear, "_ImpArgs", s_impArgs);
            cs.SetBuffer(kClear, "_MidCount", s_midCount);
            // The clear runs first so the impostor args and per-kind counts start each frame
            // empty; one thread group per 64 kinds, for example 70 kinds give 2 groups.
            cs.Dispatch(kClear, Math.Max(1, (kinds + 63) / 64), 1, 1);

            cs.SetBuffer(kCull, "_ImpInstances", ImpostorPool.Buffer);
            cs.SetBuffer(kCull, "_ImpKinds", s_kindsBuf);
            cs.SetBuffer(kCull, "_ImpVisibleRW", s_impVisible);
            cs.SetBuffer(kCull, "_MidVisibleRW", s_midVisible);
            cs.SetBuffer(kCull, "_ImpArgs", s_impArgs);
            cs.SetBuffer(kCull, "_MidCount", s_midCount);
            cs.SetBuffer(kCull, "_MidBase", s_midBase);
            cs.SetBuffer(kCull, "_MidCap", s_midCap);
            cs.SetTexture(kCull, "_ZoneMask", ImpostorHandOff.Texture);
            // With no instances the cull is not dispatched, so the args keep the counts the clear
            // just wrote; 1000 instances, for example, give 16 groups of 64.
            if (ImpostorPool.HighWater > 0)
            {
                cs.Dispatch(kCull, (ImpostorPool.HighWater + 63) / 64, 1, 1);
            }

            cs.SetBuffer(kFill, "_ImpArgs", s_impArgs);
            cs.SetBuffer(kFill, "_MidCount", s_midCount);
            cs.SetBuffer(kFill, "_MidCap", s_midCap);
            // With no parts, one dispatch still runs against the shared buffers with a part count
            // of 0.
            if (s_midList.Count == 0)
            {
                // One disabled group so the buffer is defined every frame.
                cs.SetInt("_PartCount", 0);
                cs.SetBuffer(kFill, "_MidParts", s_midParts);
                cs.SetBuffer(kFill, "_MidArgs", s_midArgs);
                cs.Dispatch(kFill, 1, 1, 1);
            }
            else
            {
                // The cull above already ran with the full part count; each fill dispatch here
                // sees a single part, bound through its own one-entry buffer, and writes into that
                // part's own args buffer.
                cs.SetInt("_PartCount", 1);
                for (int i = 0; i < s_midList.Count; i++)
                {
                    cs.SetBuffer(kFill, "_MidParts", s_partOne[i]);
                    cs.SetBuffer(kFill, "_MidArgs", s_partArgs[i]);
                    cs.Dispatch(kFill, 1, 1, 1);
                }
            }

            // Once per report, a second before it is due, so the 30-second
            // log line has a recent result.
            if (Time.unscaledTime >= s_nextLog - 1f && s_readFor != s_nextLog)
            {
                s_readFor = s_nextLog;
                ReadBack();
            }
        }

        /// <summary>
        /// The s_nextLog value the last read-back was issued for; -1 means none since start.
        /// </summary>
        private static float s_readFor = -1f;

        private static readonly uint[] s_baseRead = new uint[1];
        private static void ReadBack()
        {
            // Skips the request while the previous pair is still in flight.
            if (s_readPending)
            {
                return;
            }
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                s_readWhy = "no async GPU read-back on this GPU";
                return;
            }
            s_readPending = true;
            // The instance count is the impostor args' second uint; the sum of
            // the mid-LOD counts is the mid-LOD survivors.
            // The frame the read was issued on is the one the report names.
            int issuedFrame = Time.frameCount;
            // Reads the impostor args; index 1 is the instance count the cull wrote.
            AsyncGPUReadback.Request(s_impArgs, (AsyncGPUReadbackRequest req) =>
            {
                if (!req.hasError)
                {
                    NativeArray<uint> per = req.GetData<uint>(0);
                    if (per.Length > 1)
                    {
                        s_seenImp = (int)per[1];
                        s_seenFrame = issuedFrame;
                        return;
                    }
                }
                else
                {
                    s_readWhy = "read-back error";
                }
            });
            // Reads the per-kind mid-LOD counts; this callback also clears the pending flag, so a
            // failed read still lets the next one go out.
            AsyncGPUReadback.Request(s_midCount, (AsyncGPUReadbackRequest req) =>
            {
                s_readPending = false;
                if (req.hasError)
                {
                    s_readWhy = "read-back error";
                    return;
                }
                NativeArray<uint> per = req.GetData<uint>(0);
                // Reallocates the copy only when the length differs.
                if (s_midCountRead.Length != per.Length)
                {
                    s_midCountRead = new uint[per.Length];
                }
                per.CopyTo(s_midCountRead);
                long sum = 0;
                // Sums only the live kinds, since the counts buffer grows but never shrinks and
                // can hold stale entries past the current count.
                int n = Math.Min(s_midCountRead.Length, ImpostorKinds.Count);
                for (int i = 0; i < n; i++)
                {
                    sum += s_midCountRead[i];
                }
                // Clamped to int.MaxValue, since the sum is taken as a long.
                s_seenMid = (int)Math.Min(int.MaxValue, sum);
            });
        }

        // ------------------------------------------------------------------
        // Draw
        // ------------------------------------------------------------------
        private static void Draw(Camera cam)
        {

            // One bounding cube centred on the camera for every draw; for example, a 2000 m reach
            // gives a cube 5000 m on a side.
            Bounds bounds = new Bounds(cam.transform.position, Vector3.one * (ImpostorEngine.Distance * 2f + 1000f));
            // The atlas pair for this frame.
            ImpostorAtlas.Pair pair = ImpostorAtlas.Current;
            // 1 asks the shaders for snow by altitude and is used when the world snow source did
            // not answer; otherwise 0.
            float altSnow = s_vedrSnow ? 0f : 1f;

            // Without FIRES_IMP_SMOOTH the cross-fade between views
            // is not compiled in.
            if (ImpostorEngine.SmoothViews)
            {
                // Set on the shared material every frame, so changing the setting takes effect on
                // the next frame.
                s_impMat.EnableKeyword("FIRES_IMP_SMOOTH");
            }
            else
            {
                s_impMat.DisableKeyword("FIRES_IMP_SMOOTH");
            }

            // --- the impostors: one draw for the whole crowd -------------
            s_impMpb.SetBuffer("_ImpInstances", ImpostorPool.Buffer);
            s_impMpb.SetBuffer("_ImpKinds", s_kindsBuf);
            s_impMpb.SetBuffer("_ImpVisible", s_impVisible);
            s_impMpb.SetTexture("_ImpAlbedo", pair.Albedo);
            s_impMpb.SetTexture("_ImpNormal", pair.Normal);
            s_impMpb.SetFloat("_ImpViews", ImpostorKinds.Views);
            s_impMpb.SetFloat("_ImpDistance", ImpostorEngine.Distance);
            s_impMpb.SetFloat("_FarSnow", s_snow);
            s_impMpb.SetFloat("_FarAltSnow", altSnow);
            s_impMpb.SetFloat("_FarSnowLine", 110f);
            RenderParams rp = new RenderParams(s_impMat)
            {
                worldBounds = bounds,
                matProps = s_impMpb,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = true,
                layer = 0,
                camera = cam,
                lightProbeUsage = LightProbeUsage.Off,
                motionVectorMode = MotionVectorGenerationMode.ForceNoMotion,
            };
            // A single indirect command read from offset 0 of the impostor args, with the instance
            // count taken from there.
            Graphics.RenderMeshIndirect(rp, s_quad, s_impArgs, 1, 0);
            if (BelriNia.EasyBake.Indirect.IndirectStats.SplitOn)
            {
                // Reports one impostor draw plus one per mid-LOD part.
                BelriNia.EasyBake.Indirect.IndirectStats.NoteSplitImpostors(1 + s_midList.Count);
            }

            // --- the mid-LOD meshes: one draw per drawn part -------------
            for (int i = 0; i < s_midList.Count; i++)
            {
                var (k, p) = s_midList[i];
                MaterialPropertyBlock mpb = s_midMpbs[i];
                mpb.SetBuffer("_ImpInstances", ImpostorPool.Buffer);
                mpb.SetBuffer("_ImpKinds", s_kindsBuf);
                mpb.SetBuffer("_MidVisible", s_midVisible);
                // Tells the part's shader where its kind's segment starts in the shared survivors
                // buffer.
                mpb.SetInt("_MidBaseK", (int)MidBase(k.Id));
                // Places the part relative to the instance root, since every part of a kind shares
                // one instance transform.
                mpb.SetMatrix("_PartMatrix", p.ToRoot);
                mpb.SetFloat("_ImpDistance", ImpostorEngine.Distance);
                mpb.SetFloat("_FarSnow", s_snow);
                mpb.SetFloat("_FarAltSnow", altSnow);
                mpb.SetFloat("_FarSnowLine", 110f);
                rp = new RenderParams(p.Material)
                {
                    worldBounds = bounds,
                    matProps = mpb,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = true,
                    layer = 0,
                    camera = cam,
                    lightProbeUsage = LightProbeUsage.Off,
                    motionVectorMode = MotionVectorGenerationMode.ForceNoMotion,
                };
                // Each part reads its own args buffer at offset 0, filled by its own fill dispatch
                // in Cull.
                Graphics.RenderMeshIndirect(rp, p.Mesh, s_partArgs[i]);
            }
        }

        /// <summary>
        /// Recomputes a kind's segment start by walking the kinds in the same order and with the
        /// same skip rules as MidSegments; kinds with zero instances add 0, so the result matches.
        /// Example: A with 100 instances and C with 50 give MidBase(C) = 100.
        /// </summary>
        private static uint MidBase(int kind)
        {
            uint total = 0;
            foreach (ImpostorKinds.Kind k in ImpostorKinds.All)
            {
                // Returns as soon as the kind is reached, so only the kinds before it are summed;
                // an id that is not found returns the grand total.
                if (k.Id == kind)
                {
                    return total;
                }
                if (k.Mid.Count > 0 && k.Id < ImpostorPool.KindCounts.Length)
                {
                    bool drawn = false;
                    foreach (ImpostorKinds.MidPart p in k.Mid)
                    {
                        if (!p.Off)
                        {
                            drawn = true;
                            break;
                        }
                    }
                    if (drawn)
                    {
                        total += (uint)Math.Max(0, ImpostorPool.KindCounts[k.Id]);
                    }
                }
            }
            return total;
        }

        private static Mesh MakeQuad()
        {
            Mesh m = new Mesh { name = "GalreLio_FarQuad", hideFlags = HideFlags.HideAndDontSave };
            // A unit quad centred on the origin in the XY plane with normals facing -Z.
            m.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Huge bounds, so the quad itself is never culled; the cull
            // shader decides what is drawn.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            return m;
        }

        // ------------------------------------------------------------------
        // Reports, stopping, clearing
        // ------------------------------------------------------------------
        internal static string StatusText()
        {
            // Example outputs: "idle", "stood down: this GPU has no instancing", or "drawing (main
            // camera, 2048 px atlases)".
            if (!Running)
            {
                return s_downWhy == null ? "idle" : "stood down: " + s_downWhy;
            }
            return string.Format("drawing (main camera, {0} px atlases)", ImpostorAtlas.Current?.Size ?? 0);
        }

        private static void Report()
        {
            // Without a drawn frame there is nothing to average, so the counters are left as they
            // are.
            if (s_frames == 0)
            {
                return;
            }
            long bytes = ImpostorAtlas.Current != null ? ImpostorAtlas.Current.Bytes : 0;
            int drawn = 0;
            int total = ImpostorKinds.Count;
            int meshy = 0;
            foreach (ImpostorKinds.Kind k in ImpostorKinds.All)
            {
                // Counts kinds with an atlas slice, even refused ones, and kinds with any mid-LOD
                // parts, even if all are off.
                if (k.HasSlice)
                {
                    drawn++;
                }
                if (k.Mid.Count > 0)
                {
                    meshy++;
                }
            }
            // Until the first read-back lands there is nothing measured to
            // post, only the reason.
            string measured;
            if (s_seenImp < 0)
            {
                measured = s_readWhy ?? "no read-back yet";
            }
            else
            {
                measured = string.Format("{0} impostor card(s) + {1} mid-LOD tree(s) (frame {2})",
                    s_seenImp, s_seenMid, s_seenFrame);
            }
            EasyBakeLog.Debug("[FarImpostors] " + string.Format(
                "GPU kept on one frame: {0}, of {1} live instance(s); kinds baked {2} of {3} ({4} with mid-LOD meshes, {5} mid part draw(s) a frame); reach {6:0} m, mid-LOD to {7}",
                measured, ImpostorPool.LiveInstances, drawn, total, meshy, s_midList.Count,
                ImpostorEngine.Distance, ImpostorEngine.MidLodOn ? ImpostorEngine.MidDistance.ToString("0") + " m" : "off"));
            EasyBakeLog.Debug("[FarImpostors] " + string.Format(
                "last 30 s: cull dispatch {0:0} us, draw submit {1:0} us a frame; bake {2:0} ms total (worst view {3:0.0} ms, {4} kind(s) done{5}); upload {6:0} ms, {7} instance(s); {8}; atlas {9} MB; zones handed off {10}; snow {11}",
                s_cullMs / s_frames * 1000.0, s_drawMs / s_frames * 1000.0,
                ImpostorBaker.SpentMs, ImpostorBaker.WorstViewMs, ImpostorBaker.KindsBaked,
                ImpostorBaker.Busy ? ", baking " + ImpostorBaker.BakingName : "",
                ImpostorPool.SpentMs, ImpostorPool.Uploaded,
                ImpostorPool.StatusText(), bytes / (1024 * 1024),
                ImpostorHandOff.StandingZones,
                s_vedrSnow ? "Vedr " + s_snow.ToString("0.00") : "by altitude"));
            // Resets this file's counters and the baker's and pool's, so each report covers only
            // the window since the last one.
            s_cullMs = s_drawMs = 0;
            s_frames = 0;
            ImpostorBaker.SpentMs = 0;
            ImpostorBaker.WorstViewMs = 0;
            ImpostorPool.SpentMs = 0;
            ImpostorPool.Uploaded = 0;
        }

        /// <summary>Releases everything; logs only when there was something to release.</summary>
        private static void Stop(string why)
        {
            // Taken before anything is cleared, so the closing log line only appears when
            // something was actually held.
            bool had = Running || ImpostorPool.Buffer != null || ImpostorKinds.Count > 0;
            Running = false;
            s_saidOn = false;
            ImpostorBaker.Release();
            ImpostorPool.Clear();
            ImpostorHandOff.Clear();
            // The world changed, so the baked art does not carry over.
            if (why == "world unloaded")
            {
                // Other reasons keep the kinds and atlases, so a restart in the same world can
                // draw again without rebaking.
                ImpostorKinds.Clear();
                ImpostorAtlas.Clear();
            }

            foreach (ComputeBuffer b in new[] { s_kindsBuf, s_impVisible, s_midVisible, s_midCount, s_midBase, s_midCap, s_midParts })
            {
                b?.Release();
            }
            s_impArgs?.Release();
            s_midArgs?.Release();
            foreach (GraphicsBuffer b in s_partArgs)
            {
                b?.Release();
            }
            foreach (ComputeBuffer b in s_partOne)
            {
                b?.Release();
            }
            s_partArgs.Clear();
            s_partOne.Clear();
            // Resets the read-back state so the next start does not report counts from before the
            // stop.
            s_seenImp = s_seenMid = -1;
            s_readPending = false;
            s_readFor = -1f;
            s_midParts = s_midCap = s_midBase = s_midCount = s_midVisible = s_impVisible = s_kindsBuf = null;
            s_impArgs = null;
            s_midArgs = null;
            if (s_impMat != null)
            {
                UnityEngine.Object.Destroy(s_impMat);
            }
            s_impMat = null;
            if (s_quad != null)
            {
                UnityEngine.Object.Destroy(s_quad);
            }
            s_quad = null;
            s_midList.Clear();
            // Marks the kinds and survivors buffers dirty so the next start re-uploads into the
            // newly made buffers.
            s_kindsDirty = true;
            s_poolDirty = true;

            if (had)
            {
                EasyBakeLog.Debug("[FarImpostors] off (" + why + "): every buffer, texture and camera released");
            }
        }
    }
}
