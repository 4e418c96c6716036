/*
 * Builds the directional light's shadow cascade bounding spheres each frame and records
 * per-cascade shadow-caster draws into command buffers attached to that light. SetCascadeUniforms
 * takes spheres from a GPU capture when one is recent and matches, or otherwise estimates them on
 * the CPU from camera frustum slices. It then sends the spheres, cascade count and light direction
 * to the compute shader, and flags a re-record when the count changes. RecordCascades compares the
 * visible batches with per-cascade recorded flags to choose between reusing the buffers, appending
 * only the gained casters through AppendGained, or doing a full re-record, and re-attaches the
 * buffers when the light or count changed. The other helpers run the async draw-argument readback
 * behind the debug breakdown, log the sphere source, and time the profiler phases, all through
 * static fields shared across this partial class.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Profiling;
using CommandBuffer = UnityEngine.Rendering.CommandBuffer;

namespace BelriNia.EasyBake.Indirect
{
    /// <summary>Draws the shared EBM pieces through DrawMeshInstancedIndirect with per-draw data via structured buffers.</summary>
    internal static partial class EbmIndirect
    {
        /// <summary>
        /// The count is reset first. With cascade shadows off, no sun, sun shadows disabled or a
        /// zero shadow distance, the shader therefore receives a count of 0 together with the
        /// sphere array as it was last filled.
        /// </summary>
        private static void SetCascadeUniforms(ComputeShader cs, Camera cam)
        {
            s_cascadeCount = 0;
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            bool wantSpheres = BelriNiaPlugin.IndirectCascadeShadows != null
                               && BelriNiaPlugin.IndirectCascadeShadows.Value;
            float shadowDist = QualitySettings.shadowDistance;
            // Tangent of half the vertical field of view, worked out on every call even when no
            // spheres are built. For example, a 60 degree FOV gives tan 30 degrees, about 0.577.
            s_sizeHalfTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (wantSpheres && sun != null && sun.isActiveAndEnabled && sun.shadows != LightShadows.None && shadowDist > 0f)
            {
                // Four sphere slots exist, so the quality cascade count is clamped to 1..4. A
                // setting of 0 becomes 1.
                int n = Mathf.Clamp(QualitySettings.shadowCascades, 1, 4);
                string why = null;
                bool exact = false;
                if (n >= 2)
                {
                    // The exact capture is wanted by default when the config entry is absent
                    // (null).
                    bool wantExact = BelriNiaPlugin.IndirectExactCascadeSpheres == null
                                     || BelriNiaPlugin.IndirectExactCascadeSpheres.Value;
                    // On success CapturedSpheres writes s_cascadeSpheres directly. On failure it
                    // sets why, which then appears in the estimate's log line.
                    if (wantExact && CapturedSpheres(cam, n, out why))
                    {
                        SaySphereSource("Unity's own split spheres (GPU capture), grown by the camera's move since");
                        exact = true;
                    }
                }

                if (!exact)
                {
                    // SaySphereSource compares only the text before the colon, so a change in the
                    // reason does not count as a new source.
                    SaySphereSource("CPU estimate (camera slices x 1.25 + 2 m): " + (n < 2 ? "one cascade" : why));
                    // CPU estimate, for one cascade and as the fallback.
                    float near = cam.nearClipPlane;
                    for (int k = 0; k < n; k++)
                    {
                        // The last cascade always ends at the full shadow distance. Two cascades
                        // use shadowCascade2Split; three or four use shadowCascade4Split x, y, z
                        // in order. With four cascades, splits (0.067, 0.2, 0.467) and a 150 m
                        // distance, the far planes are about 10, 30, 70 and 150 m.
                        float split = k == n - 1
                            ? 1f
                            : n == 2
                                ? QualitySettings.shadowCascade2Split
                                : (k == 0
                                    ? QualitySettings.shadowCascade4Split.x
                                    : k == 1
                                        ? QualitySettings.shadowCascade4Split.y
                                        : QualitySettings.shadowCascade4Split.z);

                        // Each far plane lies at least 0.1 m past its near plane. This keeps a
                        // slice from collapsing when split times distance falls below the near
                        // clip.
                        float far = Mathf.Max(near + 0.1f, split * shadowDist);
                        s_cascadeNear[k] = near;
                        s_cascadeFar[k] = far;
                        s_cascadeSpheres[k] = SliceSphere(cam, near, far);
                        // The slices are contiguous: each one starts where the previous one ended.
                        near = far;
                    }
                }

                // Slots above the count are zeroed so that a drop from four to two cascades leaves
                // no stale spheres in the uploaded array.
                for (int k = n; k < 4; k++)
                {
                    s_cascadeSpheres[k] = Vector4.zero;
                }

                s_cascadeCount = n;
                // The light's forward vector is kept for CPU use and sent with w = 0 as a
                // direction.
                Vector3 f = sun.transform.forward;
                s_cascadeLight = f;
                cs.SetVector(EbmIndirectAssets.IdLightDir, new Vector4(f.x, f.y, f.z, 0f));
            }

            // Uploaded on every call, so a disabled frame still delivers count 0 to the shader.
            cs.SetVectorArray(EbmIndirectAssets.IdCascadeSpheres, s_cascadeSpheres);
            cs.SetInt(EbmIndirectAssets.IdCascadeCount, s_cascadeCount);
            // A cascade count change must rebuild the recording.
            if (s_cascadeCount != s_cbCascades)
            {
                // s_cbCascades is the count the attached command buffers were built for. A
                // mismatch forces the next RecordCascades into a full re-record, which attaches
                // buffers for the new count.
                s_cascadesDirty = true;
            }
        }

        /// <summary>
        /// One cascade slice as a sphere about the corner mean: the largest corner distance times
        /// IndirectCascadeSphereScale plus IndirectCascadeSphereMarginM.
        /// </summary>
        private static Vector4 SliceSphere(Camera cam, float near, float far)
        {
            // CalculateFrustumCorners returns corners in camera-local space, so they are moved to
            // world space below. The static corner arrays are overwritten on every call.
            Rect full = new Rect(0f, 0f, 1f, 1f);
            cam.CalculateFrustumCorners(full, near, Camera.MonoOrStereoscopicEye.Mono, s_cornersNear);
            cam.CalculateFrustumCorners(full, far, Camera.MonoOrStereoscopicEye.Mono, s_cornersFar);
            Transform t = cam.transform;
            Vector3 center = Vector3.zero;
            for (int k = 0; k < 4; k++)
            {
                s_cornersNear[k] = t.TransformPoint(s_cornersNear[k]);
                s_cornersFar[k] = t.TransformPoint(s_cornersFar[k]);
                center += s_cornersNear[k] + s_cornersFar[k];
            }
            // The center is the mean of all eight corners: four on the near plane and four on the
            // far plane.
            center /= 8f;
            float radius = 0f;
            // The radius is the largest distance from that center to any corner, so the unscaled
            // sphere contains every corner of the slice.
            for (int k = 0; k < 4; k++)
            {
                radius = Mathf.Max(radius, Mathf.Max((s_cornersNear[k] - center).magnitude,
                    (s_cornersFar[k] - center).magnitude));
            }

            // The scale is clamped to 1..2 (default 1.25) and the margin to 0..20 m (default 2).
            float scale = BelriNiaPlugin.IndirectCascadeSphereScale != null
                ? Mathf.Clamp(BelriNiaPlugin.IndirectCascadeSphereScale.Value, 1f, 2f)
                : 1.25f;
            float margin = BelriNiaPlugin.IndirectCascadeSphereMarginM != null
                ? Mathf.Clamp(BelriNiaPlugin.IndirectCascadeSphereMarginM.Value, 0f, 20f)
                : 2f;
            // Example: a corner radius of 40 m with scale 1.25 and a 2 m margin gives 40 × 1.25 +
            // 2 = 52 m.
            float rho = radius * scale + margin;
            return new Vector4(center.x, center.y, center.z, rho);
        }


        /// <summary>Walks the visible list and records the per-cascade caster draws; returns the caster draw count.</summary>
        private static int RecordCascades(int nb)
        {
            // Returns the number of caster draws now recorded. On the reuse and append paths this
            // is the stored s_lastCascadeDraws, not a fresh count.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun == null)
            {
                // No sun: keep any command buffer we are still holding away from it.
                DetachCascades();
                return 0;
            }

            // The light changed, so the buffers come off the old light (s_cbLight) and a full
            // re-record is forced.
            if (sun != s_cbLight)
            {
                DetachCascades();
                s_cascadesDirty = true;
            }

            if (CasterCullOn != s_lastCasterCull)
            {
                // The caster-cull toggle also sets s_localDirty, so the other recording rebuilds
                // as well.
                s_lastCasterCull = CasterCullOn;
                s_cascadesDirty = true;
                s_localDirty = true;
            }

            if (SizeSkipOn != s_lastSizeSkip)
            {
                s_lastSizeSkip = SizeSkipOn;
                s_cascadesDirty = true;
            }

            if (ScanReuseOn != s_lastScanReuse)
            {
                // Turning scan reuse on or off clears s_scanClean, so the fast path cannot fire
                // until ScanStore has run again.
                s_lastScanReuse = ScanReuseOn;
                s_scanClean = false;
                EasyBakeLog.Info("[Indirect] IndirectCascadeScanReuse " + (s_lastScanReuse
                    ? "on: the per-frame cascade scan is skipped while nothing it reads changed"
                    : "off: the cascade scan runs every frame"));
            }

            // Behaviour toggles that decide whether the cascade set changes. When one flips we rebuild once (the log line states the
            // caster count before and after).
            if (FarCardOn != s_lastFarCard && s_lastCascadeDraws > 0)
            {
                NoteCasterFlip("IndirectFarCardShadows " + (FarCardOn ? "on" : "off"));
            }

            if (FarCardOn != s_lastFarCard)
            {
                s_lastFarCard = FarCardOn;
                s_cascadesDirty = true;
            }

            // The float comparison is exact, so any edit to the minimum screen size forces a
            // re-record. The default is 0.01 when the entry is absent.
            float casterMin = BelriNiaPlugin.IndirectCasterMinScreen != null
                ? BelriNiaPlugin.IndirectCasterMinScreen.Value : 0.01f;
            if (casterMin != s_lastCasterMin)
            {
                s_lastCasterMin = casterMin;
                s_cascadesDirty = true;
            }

            // s_recCascade is a flat array of 4 × s_recCap flags, indexed k * s_recCap + i. Growth
            // rounds up to a power of two: 300 batches gives 512 rows and 2048 flags. A change in
            // the order count also forces a re-record, because the row indices no longer match the
            // recorded flags.
            if (s_recCap < nb || s_orderCount != nb)
            {
                if (s_recCap < nb)
                {
                    s_recCap = Mathf.NextPowerOfTwo(nb);
                    s_recCascade = new bool[4 * s_recCap];
                }

                s_cascadesDirty = true;
            }

            if (!s_cascadesDirty)
            {
                // The fast path needs scan reuse on, a clean stored scan, the same cell verdicts,
                // valid alive data, and ScanInputsSame to report no change.
                if (s_lastScanReuse && s_scanClean && s_cellVerdictSame && s_aliveValid && ScanInputsSame())
                {
                    // Nothing the cascade scan reads changed: the recorded casters are still the right casters.
                    s_recScanSkipped++;
                    return s_lastCascadeDraws;
                }

                bool scanStale = false;
                bool scanGained = false;
                bool forceScan = false;
                // s_staleScratch counts, per cascade, the draws still recorded for rows that no
                // longer want that cascade.
                for (int k = 0; k < s_cascadeCount; k++)
                {
                    s_staleScratch[k] = 0;
                }

                // A row wants cascade k when it casts and passes CasterRowWantsCascade. Cascades
                // from index 2 up also leave out far-card batches. If appending is off, the first
                // gained row ends the scan at once as stale.
                for (int i = 0; i < nb && !scanStale; i++)
                {
                    bool casts = CasterRowCasts(i);
                    for (int k = 0; k < s_cascadeCount; k++)
                    {
                        bool want = casts && CasterRowWantsCascade(k, i)
                                    && (k < 2 || !FarCardSkip(s_batches[i]));
                        bool have = s_recCascade[k * s_recCap + i];
                        if (want && !have)
                        {
                            scanGained = true;
                            if (!AppendOnGainOn)
                            {
                                scanStale = true;
                                break;
                            }
                        }
                        if (have && !want)
                        {
                            s_staleScratch[k]++;
                        }
                    }
                }

                for (int k = 0; k < s_cascadeCount && !scanStale; k++)
                {
                    // Rebuild once a quarter of what was recorded has left this cascade.
                    if (s_staleScratch[k] > 8 && s_staleScratch[k] * 4 > s_recCount[k])
                    {
                        scanStale = true;
                        forceScan = true;
                    }
                }

                if (!scanStale && scanGained)
                {
                    // Gains with no stale trigger are appended to the existing buffers when the
                    // share gate allows, and the call returns without a re-record.
                    if (AppendShareOk())
                    {
                        AppendGained(nb);
                        return s_lastCascadeDraws;
                    }

                    scanStale = true;   // one full re-record instead of appending past the share cap
                }

                if (!scanStale)
                {
                    // The recorded casters are already the right casters.
                    ScanStore();
                    return s_lastCascadeDraws;
                }

                // The counters record why a full re-record happened: here the stale share, below a
                // gain that could not be appended, and further down a dirty flag.
                if (forceScan)
                {
                    s_recStale++;
                }
                else
                {
                    s_recGained++;   // share forced the full pass
                }
            }
            else
            {
                // Dirty flags (toggles, light, capacity, order or cascade count) skip the scan
                // entirely.
                s_recForced++;
            }

            s_cascadesDirty = false;
            s_cascadeRecords++;

            Array.Clear(s_sizeSkipped, 0, 4);   // the skip counters cover one recording, matching the debug line
            // A full re-record starts from all flags false and zero counts per cascade, then sets
            // them again as it draws.
            Array.Clear(s_recCascade, 0, s_recCascade.Length);
            for (int k = 0; k < 4; k++)
            {
                s_recCount[k] = 0;
            }

            for (int k = 0; k < 4; k++)
            {
                // s_recMatSwitch counts how often consecutive draws in one cascade change
                // material, following the order of s_order.
                s_recMatSwitch[k] = 0;
                s_recLastMat[k] = null;
            }

            // A full re-record starts the append share baseline over from zero.
            Array.Clear(s_appendCount, 0, 4);
            int castCount = 0;
            using (s_mReRecord.Auto())
            {
                // All four buffers are created once and cleared rather than replaced. A buffer
                // already attached to the light is refilled in place and needs no re-attach.
                for (int k = 0; k < 4; k++)
                {
                    if (s_cascadeCbs[k] == null)
                    {
                        s_cascadeCbs[k] = new CommandBuffer
                        {
                            name = "EBM indirect casters, cascade " + k
                        };
                    }

                    s_cascadeCbs[k].Clear();
                }

                for (int j = 0; j < nb; j++)
                {
                    // Rows are visited in s_order, so the draw order inside each buffer follows
                    // that order. i stays the batch row used for flags and argument offsets.
                    int i = s_order[j];
                    Batch b = s_batches[i];
                    if (!CasterRowCasts(i))
                    {
                        continue;
                    }

                    // Batches that want no cascade are skipped before any material or
                    // property-block work.
                    bool wants = false;
                    for (int k = 0; k < s_cascadeCount && !wants; k++)
                    {
                        wants = CasterRowWantsCascade(k, i);
                    }

                    if (!wants)
                    {
                        continue;
                    }

                    Material mat = CasterMaterialOf(b, out int pass);
                    // A negative pass means CasterMaterialOf found no usable caster pass, so the
                    // batch records nothing.
                    if (pass < 0)
                    {
                        continue;
                    }
                    // One property block per cascade, created the first time the batch casts.
                    if (!s_casterInfo.TryGetValue(b, out MaterialPropertyBlock[] blocks))
                    {
                        blocks = new MaterialPropertyBlock[4];
                        for (int k = 0; k < 4; k++)
                        {
                            blocks[k] = new MaterialPropertyBlock();
                            // Cascade k reads view slot 2 + k, matching the readback lane names
                            // where slots 0 and 1 are the camera and the sun volume. Blocks are
                            // made for all four cascades, so a later rise in the count needs no
                            // new blocks.
                            BindCaster(blocks[k], (2 + k) * CasterStride + b.VisibleOffset);
                        }

                        s_casterInfo[b] = blocks;
                    }
                    else if (b.CasterBound != s_bindEpoch)
                    {
                        // Re-binding only happens across a bind epoch.
                        for (int k = 0; k < 4; k++)
                        {
                            BindCaster(blocks[k], (2 + k) * CasterStride + b.VisibleOffset);
                        }
                    }

                    // Stamping the epoch means the blocks are not re-bound again until s_bindEpoch
                    // changes.
                    b.CasterBound = s_bindEpoch;

                    for (int k = 0; k < s_cascadeCount; k++)
                    {
                        if (!CasterRowWantsCascade(k, i))
                        {
                            continue;
                        }

                        // A far cascade drops far-card batches; the debug line counts them.
                        if (k >= 2 && FarCardSkip(b))
                        {
                            s_farCardSkipped++;
                            continue;
                        }

                        // Counted per cascade, this tracks state changes between consecutive
                        // draws.
                        if (mat != s_recLastMat[k])
                        {
                            s_recMatSwitch[k]++;
                            s_recLastMat[k] = mat;
                        }

                        // The byte offset of this row's arguments is lane 2 + k times s_batchCap
                        // rows, plus row i, times ArgWords four-byte words. For example, with
                        // s_batchCap 1024, k 1, i 5 and ArgWords 5: (3 × 1024 + 5) × 5 × 4 =
                        // 61540.
                        s_cascadeCbs[k].DrawMeshInstancedIndirect(b.Mesh, b.SubMesh, mat, pass, s_argsBuf, ((2 + k) * s_batchCap + i) * ArgWords * 4, blocks[k]);
                        s_recCascade[k * s_recCap + i] =true;
                        s_recCount[k]++;
                        castCount++;
                    }
                }
            }

            // DetachCascades also empties s_casterInfo and sets s_cascadesDirty. The frame after
            // an attach therefore takes one more full re-record and creates fresh property blocks.
            if (sun != s_cbLight || s_cbCascades != s_cascadeCount)
            {
                DetachCascades();
                AttachCapture(sun);
                AttachCascadePrep(sun);
                // Only the active cascades get a buffer, each on its own shadow pass from
                // CascadePass.
                for (int k = 0; k < s_cascadeCount; k++)
                {
                    sun.AddCommandBuffer(CascadeEvent, s_cascadeCbs[k], CascadePass[k]);
                }

                s_cbLight = sun;
                s_cbCascades = s_cascadeCount;
                EasyBakeLog.Debug($"[Indirect] per-cascade casters: {s_cascadeCount} cascade command buffer(s) on '{sun.name}', {castCount} caster draw(s)");
            }

            if (s_flipNote != null)
            {
                // The before count was captured by NoteCasterFlip. After logging, the note is
                // cleared so the next flip starts a new report.
                EasyBakeLog.Info($"[Indirect] {s_flipNote}: cascade caster draws {s_flipBefore} -> {castCount} " +
                                 $"(per cascade now {s_recCount[0]}/{s_recCount[1]}/{s_recCount[2]}/{s_recCount[3]}), re-recorded once" +
                                 (castCount == s_flipBefore ? "; no effect in this scene" : ""));
                s_flipNote = null;
            }

            // This stored count is what the reuse and append paths return. AppendGained increases
            // it for each draw it adds.
            s_lastCascadeDraws = castCount;
            ScanStore();
            CensusCascades(nb);
            // Logged at most every 30 s, and only with debug logging on. s_sizeSkipped slots 1..3
            // are reported as cascades 2..4.
            if (SizeSkipOn && Time.unscaledTime >= s_sizeSayAt && EasyBakeLog.DebugOn())
            {
                s_sizeSayAt = Time.unscaledTime + 30f;
                EasyBakeLog.Debug($"[Indirect] caster size skip (last recording): cascade 2 skipped {s_sizeSkipped[1]}, cascade 3 {s_sizeSkipped[2]}, cascade 4 {s_sizeSkipped[3]} batch draw(s) under {(BelriNiaPlugin.IndirectCasterMinScreen != null ? BelriNiaPlugin.IndirectCasterMinScreen.Value : 0.01f):0.000} of the screen from their split (near {s_cascadeNear[1]:0} / {s_cascadeNear[2]:0} / {s_cascadeNear[3]:0} m); {castCount} caster draw(s) recorded");
            }

            return castCount;
        }

        /// <summary>
        /// False when the config entry is absent.
        /// </summary>
        private static bool FarCardOn =>
            BelriNiaPlugin.IndirectFarCardShadows != null
            && BelriNiaPlugin.IndirectFarCardShadows.Value;

        /// <summary>
        /// True when a batch is far-card eligible: a cutout material with at most 64 triangles in its submesh, left out of the far
        /// cascades. Cutout signals are a positive _Cutoff, the AlphaTest render queue or the _ALPHATEST_ON keyword. Cached at the batch.
        /// </summary>
        private static bool FarCardSkip(Batch b)
        {
            if (!FarCardOn || b == null)
            {
                return false;
            }

            // FarCard caches the result per batch: negative means not yet checked, 1 means
            // eligible, 0 means not. While the toggle is off, nothing is computed or cached.
            if (b.FarCard < 0)
            {
                bool e = false;
                try
                {
                    Material mat = b.Material;
                    Mesh mesh = b.Mesh;
                    if (mat != null && mesh != null && b.SubMesh >= 0 && b.SubMesh < mesh.subMeshCount)
                    {
                        // The AlphaTest test accepts render queues 2450 through 2499.
                        bool cutout = (mat.HasProperty("_Cutoff") && mat.GetFloat("_Cutoff") > 0f)
                                      || (mat.renderQueue >= 2450 && mat.renderQueue < 2500)
                                      || mat.IsKeywordEnabled("_ALPHATEST_ON");
                        // The index count divided by 3 gives triangles: 192 indices is 64
                        // triangles and qualifies, 195 is 65 and does not. Any exception during
                        // the check caches the batch as not eligible.
                        e = cutout && mesh.GetIndexCount(b.SubMesh) / 3u <= 64u;
                    }
                }
                catch
                {
                    e = false;
                }

                b.FarCard = (sbyte)(e ? 1 : 0);
            }

            return b.FarCard == 1;
        }

        /// <summary>
        /// The append path's share gate: no cap up to 8 appended draws per cascade; above that the appended draws must stay within a
        /// quarter of the cascade's recorded draws, else a full re-record is taken instead.
        /// </summary>
        private static bool AppendShareOk()
        {
            for (int k = 0; k < s_cascadeCount; k++)
            {
                // s_recCount includes the appended draws. Example: 9 appended out of 30 recorded
                // gives 9 > 8 and 36 > 30, so a full re-record is taken.
                if (s_appendCount[k] > 8 && s_appendCount[k] * 4 > s_recCount[k])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Records only newly-qualifying casters into the existing per-cascade command buffers; the recorded casters all still
        /// belong and only the new ones are added.
        /// </summary>
        private static void AppendGained(int nb)
        {
            s_recAppends++;
            using (s_mAppend.Auto())
            {
                // Same walk as a full re-record, but a row is taken only when some cascade wants
                // it and has no recorded flag for it. Its draws go at the end of each buffer,
                // outside the s_order position, and s_recMatSwitch is not updated.
                for (int j = 0; j < nb; j++)
                {
                    int i = s_order[j];
                    if (!CasterRowCasts(i))
                    {
                        continue;
                    }

                    Batch b = s_batches[i];
                    bool wants = false;
                    for (int k = 0; k < s_cascadeCount && !wants; k++)
                    {
                        wants = !s_recCascade[k * s_recCap + i] && CasterRowWantsCascade(k, i)
                                && (k < 2 || !FarCardSkip(b));
                    }

                    if (!wants)
                    {
                        continue;
                    }

                    Material mat = CasterMaterialOf(b, out int pass);
                    if (pass < 0)
                    {
                        continue;
                    }

                    // Blocks are created or re-bound exactly as in a full re-record, so appended
                    // draws read the same view slots.
                    if (!s_casterInfo.TryGetValue(b, out MaterialPropertyBlock[] blocks))
                    {
                        blocks = new MaterialPropertyBlock[4];
                        for (int k = 0; k < 4; k++)
                        {
                            blocks[k] = new MaterialPropertyBlock();
                            BindCaster(blocks[k], (2 + k) * CasterStride + b.VisibleOffset);
                        }

                        s_casterInfo[b] = blocks;
                    }
                    else if (b.CasterBound != s_bindEpoch)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            BindCaster(blocks[k], (2 + k) * CasterStride + b.VisibleOffset);
                        }
                    }

                    b.CasterBound = s_bindEpoch;
                    for (int k = 0; k < s_cascadeCount; k++)
                    {
                        if (s_recCascade[k * s_recCap + i] || !CasterRowWantsCascade(k, i))
                        {
                            continue;
                        }

                        if (k >= 2 && FarCardSkip(b))
                        {
                            s_farCardSkipped++;
                            continue;
                        }

                        // Uses the same argument offset formula as the full re-record, so an
                        // appended draw reads the same argument row a full re-record would give
                        // it.
                        s_cascadeCbs[k].DrawMeshInstancedIndirect(b.Mesh, b.SubMesh, mat, pass, s_argsBuf,
                            ((2 + k) * s_batchCap + i) * ArgWords * 4, blocks[k]);
                        s_recCascade[k * s_recCap + i] = true;
                        s_recCount[k]++;
                        // s_appendCount feeds the share gate and is reset only by a full
                        // re-record. s_lastCascadeDraws keeps the returned count in step with the
                        // buffers.
                        s_appendCount[k]++;
                        s_recAppendedDraws++;
                        s_lastCascadeDraws++;
                    }
                }
            }
        }

        /// <summary>A caster-set behaviour toggle flipped: report the draw count across its single rebuild.</summary>
        private static void NoteCasterFlip(string what)
        {
            // The first flip since the last rebuild fixes the before count. Later flips in the
            // same window are joined once each; an ordinal substring check drops repeats.
            if (s_flipNote == null)
            {
                s_flipNote = what;
                s_flipBefore = s_lastCascadeDraws;
            }
            else if (s_flipNote.IndexOf(what, StringComparison.Ordinal) < 0)
            {
                s_flipNote += " + " + what;
            }
        }

        private static void DetachCascades()
        {
            // Buffers are removed from the light they were attached to (s_cbLight), which may
            // differ from the current sun.
            if (s_cbLight != null)
            {
                for (int k = 0; k < 4; k++)
                {
                    if (s_cascadeCbs[k] != null)
                    {
                        s_cbLight.RemoveCommandBuffer(CascadeEvent, s_cascadeCbs[k]);
                    }
                }

                DetachCapture(s_cbLight);
                DetachCascadePrep();
            }

            // Cached property blocks and caster keys are dropped, and a full re-record is forced
            // even when nothing was attached.
            s_cbLight = null;
            s_cbCascades = 0;
            s_cascadesDirty = true;
            s_casterInfo.Clear();
            ForgetCasterKeys();
        }

        /// <summary>
        /// Reads the draw arguments back and breaks them down in the debug line: per lane, what the GPU actually drew after its cull.
        /// Async so it never stalls; logs once per 30 s while debug logging is enabled.
        /// </summary>
        private static void MaybeReadBack(int nb)
        {
            // An armed read that has waited more than 5 s is issued directly, unless the separate
            // cascade pass runs this frame. In that case the wait restarts.
            if (s_readbackArmed && Time.unscaledTime > s_readbackArmedAt + 5f)
            {
                if (s_cascSeparate && s_prepThisFrame)
                {
                    // The cascade cull runs this frame; keep waiting for it.
                    s_readbackArmedAt = Time.unscaledTime;
                    return;
                }

                s_readbackArmed = false;
                s_rbAfterPrep = false;
                // Reads the whole argument buffer: s_batchCap rows for each of Views lanes,
                // ArgWords four-byte words per row, from offset 0.
                AsyncGPUReadback.Request(s_argsBuf, s_batchCap * Views * ArgWords * 4, 0, s_onArgsReadback);
                return;
            }

            // The 10 s timeout runs from s_readbackArmedAt.
            if (s_readbackPending && !s_readbackArmed && Time.unscaledTime > s_readbackArmedAt + 10f)
            {
                // Past ten seconds, assume the completion was dropped so the 30 s breakdown resumes.
                s_readbackPending = false;
            }

            if (s_readbackPending || Time.unscaledTime < s_nextReadback || s_argsBuf == null || nb == 0)
            {
                return;
            }

            // Only while debug logging is enabled.
            if (!EasyBakeLog.DebugOn())
            {
                return;
            }

            // Throttled to one breakdown every 30 s, with a single read outstanding.
            s_nextReadback = Time.unscaledTime + 30f;
            s_readbackPending = true;
            // Triangle counts and LOD kinds are copied now, because the callback runs later and
            // must pair GPU rows with the batches as they were at request time. LOD kind is 2 for
            // per-instance LOD, 1 for a StartHeight below float.MaxValue, and 0 otherwise.
            long[] tris = new long[nb];
            byte[] lodKind = new byte[nb];
            for (int i = 0; i < nb; i++)
            {
                tris[i] = s_batches[i].Mesh != null ? s_batches[i].Tris : 0L;
            }

            for (int i = 0; i < nb; i++)
            {
                Batch b = s_batches[i];
                lodKind[i] = b.LodPerInstance ? (byte)2 : (byte)(!(b.StartHeight >= float.MaxValue) ? 1 : 0);
            }

            s_rbTris = tris;
            s_rbLodKind = lodKind;
            s_rbNb = nb;
            if (s_onArgsReadback == null)
            {
                s_onArgsReadback = OnArgsReadback;   // cache the delegate: a direct method-group Request() allocates one per call
            }

            // The request is armed instead of issued. RecordArmedReadback then places it in the
            // cascade pass's command buffer, and the read is taken after that cull.
            if (s_cascSeparate && s_prepThisFrame)
            {
                // The cascade cull runs later this same frame, so the post-cull read is recorded by that pass.
                s_readbackArmed = true;
                s_readbackArmedAt = Time.unscaledTime;
                s_rbAfterPrep = true;
                return;
            }

            s_rbAfterPrep = false;
            AsyncGPUReadback.Request(s_argsBuf, s_batchCap * Views * ArgWords * 4, 0, s_onArgsReadback);
        }

        /// <summary>
        /// Records the armed argument readback into the given command buffer, so the read lands after the cascade cull.
        /// Records nothing when no read is armed.
        /// </summary>
        private static void RecordArmedReadback(CommandBuffer cb)
        {
            if (!s_readbackArmed)
            {
                return;
            }

            // Disarming here keeps MaybeReadBack from issuing a second read. The stamp restarts
            // the 10 s pending timeout.
            s_readbackArmed = false;
            s_readbackArmedAt = Time.unscaledTime;
            cb.RequestAsyncReadback(s_argsBuf, s_batchCap * Views * ArgWords * 4, 0, s_onArgsReadback);
        }

        private static void OnArgsReadback(AsyncGPUReadbackRequest req)
        {
            // Results arriving with nothing pending are ignored, such as a late completion after
            // the 10 s timeout.
            if (!s_readbackPending)
            {
                return;   // no read outstanding
            }

            s_readbackPending = false;
            long[] tris = s_rbTris;
            byte[] lodKind = s_rbLodKind;
            int nb = s_rbNb;
            // Fifteen lanes match the names below. Each argument row is 5 words, and word 1 is the
            // instance count in the DrawMeshInstancedIndirect argument layout.
            const int lanes = 15;
            const int stride = 5;
            if (tris == null || lodKind == null)
            {
                return;
            }

            if (req.hasError)
            {
                EasyBakeLog.Debug("[Indirect] GPU readback failed");
                return;
            }

            NativeArray<uint> d = req.GetData<uint>();
            var sb = new System.Text.StringBuilder(s_rbAfterPrep
                ? "[Indirect] GPU drew (read back after the shadow-pass cascade cull):"
                : "[Indirect] GPU drew (read back, post-cull; cascades not culled this frame or culled the 1.2.208 way):");
            string[] names = { "camera", "sun volume", "cascade 1", "cascade 2", "cascade 3", "cascade 4",
                "other camera", "light 1", "light 2", "light 3", "light 4",
                "pre-culled camera 1", "pre-culled camera 2", "pre-culled camera 3", "pre-culled camera 4" };
            for (int lane = 0; lane < lanes; lane++)
            {
                long inst = 0, tr = 0, singleTris = 0, lodTris = 0, mixedTris = 0;
                int batches = 0;
                // Rows are bounded by the batch count and by the returned data length, so a short
                // read ends the lane early.
                for (int i = 0; i < nb && (lane * s_batchCap + i) * stride + 1 < d.Length; i++)
                {
                    uint n = d[(lane * s_batchCap + i) * stride + 1];
                    if (n == 0)
                    {
                        continue;
                    }

                    batches++;
                    inst += n;
                    // Triangle cost is instances times triangles per instance: 120 instances of a
                    // 500-triangle batch cost 60000, shown as 60k.
                    long triCost = n * tris[i];
                    tr += triCost;
                    if (lane >= 2 && lane <= 5)
                    {
                        // Cascade lanes split the triangles by the batch's LOD kind.
                        if (lodKind[i] == 2)
                        {
                            mixedTris += triCost;   // a batch whose instances span LOD lanes
                        }
                        else if (lodKind[i] == 0)
                        {
                            singleTris += triCost;  // no LOD table
                        }
                        else
                        {
                            lodTris += triCost;     // LOD lane
                        }
                    }
                }

                // Lanes for cascades beyond the active count are computed but left out of the
                // line.
                if (lane >= 2 && lane <= 5 && lane - 2 >= s_cascadeCount)
                {
                    continue;   // cascade lanes beyond the cascade count stay out of the line
                }

                // Thousands are shown with integer division, so 1999 triangles show as 1k.
                sb.Append(' ').Append(names[lane]).Append(' ').Append(inst).Append(" inst / ").Append(tr / 1000).Append("k tris in ").Append(batches).Append(" batch(es)");
                if (lane >= 2 && lane <= 5 && tr > 0)
                {
                    sb.Append(" [LOD0/single ").Append(singleTris / 1000).Append("k, coarser ").Append(lodTris / 1000).Append("k").Append(mixedTris > 0 ? ", mixed lanes " + (mixedTris / 1000) + "k" : "")
                      .Append(']');
                }

                sb.Append(';');
            }

            EasyBakeLog.Debug(sb.ToString());
        }

        /// <summary>The cascade sphere capture is no longer available; reports that once and always answers false.</summary>
        private static bool EnsureCapture()
        {
            // This always returns false. RecordCascadeCapture therefore records nothing and
            // AttachCapture returns at once.
            if (!s_captureLooked)
            {
                s_captureLooked = true;
                EasyBakeLog.Info("[Indirect] cascade sphere capture removed in 1.2.224 (its shadow-pass UAV write corrupted piece geometry); cascades use the CPU estimate");
            }

            return false;
        }

        /// <summary>Stores the capture camera's pose for this frame's tag and switches the capture on only for that camera.</summary>
        private static void CapturePreRender(Camera cam)
        {
            if (cam != null && cam == s_captureCamera)
            {
                // The tag is the frame count masked by FrameMask. Its low four bits choose one of
                // 16 ring slots: tag 37 uses slot 5.
                int tag = Time.frameCount & FrameMask;
                int slot = tag & 15;
                Transform t = cam.transform;
                s_posePos[slot] = t.position;
                s_poseFwd[slot] = t.forward;
                s_poseTag[slot] = tag;
                Shader.SetGlobalFloat(IdCaptureFrame, tag);
                Shader.SetGlobalFloat(IdCaptureOn, 1f);
                return;
            }

            // Every other camera renders with the capture switched off.
            Shader.SetGlobalFloat(IdCaptureOn, 0f);
        }

        internal static bool RecordCascadeCapture(CommandBuffer cb)
        {
            if (cb == null || !EnsureCapture())
            {
                return false;
            }

            // The capture buffer is bound as UAV slot 1 for a single procedural point draw. The
            // targets are then cleared and the buffer is published globally.
            cb.SetRandomWriteTarget(1, CascadeCaptureBuffer);
            cb.DrawProcedural(Matrix4x4.identity, s_captureMat, 0, MeshTopology.Points, 1);
            cb.ClearRandomWriteTargets();
            cb.SetGlobalBuffer(IdCascadeCapture, CascadeCaptureBuffer);
            return true;
        }

        private static void AttachCapture(Light sun)
        {
            if (!EnsureCapture() || sun == null)
            {
                return;
            }

            if (s_captureCb == null)
            {
                s_captureCb = new CommandBuffer
                {
                    name = "EBM cascade sphere capture"
                };
                RecordCascadeCapture(s_captureCb);
            }

            // The capture runs on the first directional cascade's shadow pass.
            sun.AddCommandBuffer(CascadeEvent, s_captureCb, ShadowMapPass.DirectionalCascade0);
        }

        private static void DetachCapture(Light sun)
        {
            if (sun != null && s_captureCb != null)
            {
                sun.RemoveCommandBuffer(CascadeEvent, s_captureCb);
            }
        }

        private static void RequestCaptureRead()
        {
            // Only one capture read is kept in flight. OnCaptureRead clears the flag, including on
            // error.
            if (CascadeCaptureBuffer == null || s_captureInFlight)
            {
                return;
            }

            s_captureInFlight = true;
            AsyncGPUReadback.Request(CascadeCaptureBuffer, s_onCapture);
        }

        /// <summary>Takes the captured spheres when the read carries a new frame tag whose camera pose is still in the ring.</summary>
        private static void OnCaptureRead(AsyncGPUReadbackRequest req)
        {
            s_captureInFlight = false;
            if (req.hasError)
            {
                return;
            }

            NativeArray<Vector4> data = req.GetData<Vector4>();
            // Element 4 is a header: x equal to 1 marks a valid write, and y carries the frame
            // tag.
            if (data.Length < 5 || data[4].x != 1f)
            {
                return;
            }

            int tag = (int)data[4].y & FrameMask;
            if (tag == s_capturedTag)
            {
                s_readsSame++;
                return;
            }

            int slot = tag & 15;
            // A slot holding another tag means the pose was overwritten after 16 or more tagged
            // frames, so the spheres cannot be matched to a camera pose.
            if (s_poseTag[slot] != tag)
            {
                s_readsNoPose++;
                return;
            }

            int count = 0;
            for (int k = 0; k < 4; k++)
            {
                Vector4 s = data[k];
                // w holds the squared radius, so the square root is stored. The count is the last
                // valid index plus 1, so an invalid slot below a valid one stays inside the count
                // as a zero sphere.
                if (s.w > 0f && !float.IsNaN(s.w) && !float.IsInfinity(s.w))
                {
                    s_captured[k] = new Vector4(s.x, s.y, s.z, Mathf.Sqrt(s.w));
                    count = k + 1;
                }
                else
                {
                    s_captured[k] = Vector4.zero;
                }
            }

            s_capturedCount = count;
            s_capturedTag = tag;
            s_capCamPos = s_posePos[slot];
            s_capCamFwd = s_poseFwd[slot];
            s_readsNew++;
        }

        /// <summary>
        /// Uses the captured split spheres when the capture is recent and has the wanted cascade count, each grown by the camera's
        /// move and turn since the capture plus 0.5 m; otherwise says why not.
        /// </summary>
        private static bool CapturedSpheres(Camera cam, int n, out string why)
        {
            // Marks this camera for CapturePreRender and requests a read on every call. The result
            // lands in later frames.
            s_captureCamera = cam;
            RequestCaptureRead();
            if (CascadeCaptureBuffer == null)
            {
                why = "capture removed (1.2.224)";
                return false;
            }

            if (s_capturedTag < 0)
            {
                why = "no main-camera capture yet";
                return false;
            }

            // Age is the frame difference masked the same way as the tags.
            int age = ((Time.frameCount & FrameMask) - s_capturedTag) & FrameMask;
            NoteAge(age);
            // Switching to capture needs an age of 3 frames or less; once in use, up to 12 is
            // accepted. This keeps the source from flickering.
            int maxAge = s_usingExact ? 12 : 3;
            if (age > maxAge)
            {
                why = $"last main-camera capture is {age} frames old (> {maxAge}: shadows skipped or off)";
                s_usingExact = false;
                return false;
            }

            if (s_capturedCount != n)
            {
                why = $"captured {s_capturedCount} cascade(s), {n} wanted";
                s_usingExact = false;
                return false;
            }

            s_usingExact = true;
            Transform t = cam.transform;
            float moved = (t.position - s_capCamPos).magnitude;
            float turned = Vector3.Angle(t.forward, s_capCamFwd) * Mathf.Deg2Rad;
            // Growth covers the camera's move plus arc drift at the sphere's distance. Example:
            // radius 50, moved 1 m, center 40 m away, turned 2 degrees (0.0349 rad) gives 50 + 1 +
            // 1.4 + 0.5 ≈ 52.9.
            for (int k = 0; k < n; k++)
            {
                Vector4 s = s_captured[k];
                float dist = (new Vector3(s.x, s.y, s.z) - s_capCamPos).magnitude;
                s_cascadeSpheres[k] = new Vector4(s.x, s.y, s.z, s.w + moved + dist * turned + 0.5f);
            }

            why = null;
            return true;
        }

        private static void NoteAge(int age)
        {
            // These feed the 30 s summary in SaySphereSource, which resets them.
            s_ageSum += age;
            s_ageN++;
            if (age > s_ageMax)
            {
                s_ageMax = age;
            }
        }

        /// <summary>
        /// Logs the sphere source once it has held for 2 s, and every 30 s a debug summary of source flips, capture ages and reads.
        /// </summary>
        private static void SaySphereSource(string src)
        {
            // Only the text before the first colon names the source, so different reasons for the
            // same source do not count as flips.
            int colon = src.IndexOf(':');
            string source = colon > 0 ? src.Substring(0, colon) : src;
            float now = Time.unscaledTime;
            if (source != s_pendingSource)
            {
                // A change restarts the 2 s hold. It counts as a flip only when there was already
                // a pending source.
                if (s_pendingSource.Length > 0)
                {
                    s_sourceFlips++;
                }

                s_pendingSource = source;
                s_pendingFull = src;
                s_pendingSince = now;
            }

            // The full text is logged once the new source has held for 2 s, so short flickers are
            // not announced.
            if (source != s_sphereSource && now - s_pendingSince >= 2f)
            {
                s_sphereSource = source;
                EasyBakeLog.Info("[Indirect] cascade spheres: " + s_pendingFull);
            }

            if (now >= s_nextSphereSay)
            {
                s_nextSphereSay = now + 30f;
                if (s_ageN > 0 || s_sourceFlips > 0)
                {
                    EasyBakeLog.Debug($"[Indirect] cascade spheres 30 s: source {s_sphereSource} ({s_sourceFlips} flip(s)); capture age avg {(s_ageN > 0 ? (float)s_ageSum / s_ageN : 0f):0.0} frames, max {s_ageMax}; reads new {s_readsNew}, same {s_readsSame}, past the pose ring {s_readsNoPose}");
                }

                // The counters reset every 30 s whether or not the summary was logged.
                s_sourceFlips = 0;
                s_ageMax = 0;
                s_ageSum = 0;
                s_ageN = 0;
                s_readsNoPose = 0;
                s_readsSame = 0;
                s_readsNew = 0;
            }
        }

        private static ProfilerMarker[] BuildPhMarkers()
        {
            // One marker per phase, reading PhName entries 0 to 14.
            ProfilerMarker[] markers = new ProfilerMarker[15];
            for (int k = 0; k < 15; k++)
            {
                markers[k] = new ProfilerMarker("EBM indirect: " + PhName[k]);
            }

            return markers;
        }

        private static long PhT()
        {
            // Returns 0 while phase timing is off. PhAcc treats 0 as no start, so disabled timing
            // adds nothing.
            if (!s_phOn)
            {
                return 0L;
            }

            return System.Diagnostics.Stopwatch.GetTimestamp();
        }

        private static void PhAcc(int p, long t0)
        {
            if (s_phOn && t0 != 0L)
            {
                // Adds elapsed Stopwatch ticks, not milliseconds, to phase p of the current frame.
                s_phFrame[p] += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            }
        }
    }
}
