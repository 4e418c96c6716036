/*
 * Draws the instance batches for cameras other than the draw camera, and prepares the local
 * shadowed lights that the same cull program handles. A non-draw camera is drawn in one of two
 * ways. It can reuse a visibility row that the main pass filled for it this frame, found through
 * the one-pass bookkeeping. Otherwise it runs its own cull dispatch into a scratch buffer and
 * draws from args row 6. OnePassPreCull records each camera it sees, and the next frame's
 * PrepareOnePass turns those cameras into plane sets for the main pass; s_preFrame ties the
 * results to one frame. GatherLocalLights, PrepareFaces and CullFaces fill the shared light and
 * face-visibility arrays that the caster-slot checks read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect;

// Views other than the draw camera: each one is culled by its own dispatch over the
// shared instance lists, or drawn from the per-view rows the main pass already filled.
// Also the nearby shadowed point / spot lights and their shadow-face frustums.
internal static partial class EbmIndirect
{
    // the first visibility row of the pre-culled views
    private const int FaceRow = 11;

    /// <summary>Culls the instances for a camera other than the draw camera and draws the
    /// batches it can see, from a pre-culled view of the main pass where one matches.</summary>
    private static void OtherCameraPreCull(Camera cam)
    {
        // The draw camera is handled by the main pass, so it returns here, as does any call made
        // before the args buffer, batches or scratch buffer exist.
        if (!Active || cam == null || cam == s_drawCamera || s_argsBuf == null || s_batches.Count == 0
            || s_otherScratch == null) return;
        // s_high is used below as the instance count for the dispatch, so zero live or high
        // instances leaves nothing to cull.
        if (s_live == 0 || s_high == 0) return;
        // Only game and reflection cameras are drawn; scene-view, preview and other camera types
        // get no EBM batches from this path.
        if (cam.cameraType != CameraType.Game && cam.cameraType != CameraType.Reflection) return;
        if (EbmIndirectAssets.Cull == null) return;
        long t0 = PhT();
        // one-pass: a view the main pass already culled for this camera; falls through on any mismatch
        try
        {
            // A true result means every batch was already issued from the main pass's rows. A
            // false result or an exception falls through to this camera's own cull pass.
            if (OnePassPreCull(cam)) { s_otherRenders++; return; }
        }
        catch (System.Exception e)
        {
            EasyBakeLog.Debug("[Indirect] pre-culled view for '" + cam.name + "' threw: " + e.Message + " (own pass instead)");
        }
        try
        {
        int n = s_batches.Count;
        var cs = EbmIndirectAssets.Cull;
        // The frustum is rebuilt per call and repacked as (normal.xyz, distance), the layout the
        // compute shader reads.
        GeometryUtility.CalculateFrustumPlanes(cam, s_otherPlanesV);
        for (int p = 0; p < 6; p++)
            s_otherPlanes4[p] = new Vector4(s_otherPlanesV[p].normal.x, s_otherPlanesV[p].normal.y,
                s_otherPlanesV[p].normal.z, s_otherPlanesV[p].distance);
        // Fills entries 0..7 of s_layerCull; the return value is the number of layers this camera
        // cuts, and 0 disables the batch clip below.
        int lcCount = FillLayerCull(cam, s_layerCull, 0);
        cs.SetVectorArray(IdLayerCull, s_layerCull);
        if (lcCount > 0) s_layerCutRenders++;
        // The clear kernel resets s_batchCap args entries starting at 6 * s_batchCap, which is the
        // region this pass fills and draws from. For example, s_batchCap = 100 gives 2 groups of
        // 64.
        cs.SetInt(EbmIndirectAssets.IdDrawStart, 6 * s_batchCap);
        cs.SetInt(EbmIndirectAssets.IdDrawCount, s_batchCap);
        cs.SetBuffer(EbmIndirectAssets.KernelClear, EbmIndirectAssets.IdArgs, s_argsBuf);
        cs.Dispatch(EbmIndirectAssets.KernelClear, Mathf.CeilToInt(s_batchCap / 64f), 1, 1);
        int k = EbmIndirectAssets.CullKernel;
        cs.SetBuffer(k, EbmIndirectAssets.IdInstances, s_instBuf);
        cs.SetBuffer(k, EbmIndirectAssets.IdInstBatch, s_instBatchBuf);
        cs.SetBuffer(k, EbmIndirectAssets.IdInstLod, s_instLodBuf);
        cs.SetBuffer(k, EbmIndirectAssets.IdBatches, s_batchBuf);
        // Visibility goes to the scratch buffer first and is copied to s_otherVisible only after
        // the dispatch, so the batches' bound buffer is replaced in one copy.
        cs.SetBuffer(k, EbmIndirectAssets.IdVisible, s_otherScratch);
        s_cullForeign++;
        cs.SetBuffer(k, EbmIndirectAssets.IdArgs, s_argsBuf);
        cs.SetVectorArray(EbmIndirectAssets.IdCamPlanes, s_otherPlanes4);
        float halfTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // sizeScale = 1 / (2·tan(fov/2)); for a 60° field of view this is about 0.866. The 0.01
        // floor keeps a near-zero field of view from dividing by zero.
        float sizeScale = 1f / (2f * Mathf.Max(halfTan, 0.01f));
        var cp = cam.transform.position;
        cs.SetVector(EbmIndirectAssets.IdCam, new Vector4(cp.x, cp.y, cp.z, sizeScale * QualitySettings.lodBias));
        cs.SetFloat(EbmIndirectAssets.IdSizeScale, sizeScale);
        cs.SetFloat(EbmIndirectAssets.IdMinScreen, 0f);               // other cameras keep tiny positive instances
        cs.SetInt(EbmIndirectAssets.IdInstanceCount, s_high);
        cs.SetInt(EbmIndirectAssets.IdBatchCount, s_batchCap);
        cs.SetInt(EbmIndirectAssets.IdVisibleStride, s_visibleStride);
        // View mode 1 selects this foreign-view cull. It is set back to 0 after the dispatch, so
        // the main pass's later dispatches run in their default mode.
        cs.SetInt(EbmIndirectAssets.IdViewMode, 1);
        // One group covers 64 instances. X is capped at 65535 and the remainder spills into Y; for
        // example, 5,000,000 instances give 78125 groups, dispatched as 65535 × 2.
        int groups = Mathf.CeilToInt(s_high / 64f);
        cs.Dispatch(k, Mathf.Min(groups, 65535), Mathf.Max(1, Mathf.CeilToInt(groups / 65535f)), 1);
        cs.SetInt(EbmIndirectAssets.IdViewMode, 0);
        Graphics.CopyBuffer(s_otherScratch, s_otherVisible);

        // per-batch bindings are cached; they are rebound only when marked dirty
        if (s_bindingsDirtyOther)
        {
            // Each batch's OtherProps points at row 6 of the visible buffer (6 * stride) plus the
            // batch's own offset. Batches that have never been drawn here have no block yet and
            // are bound when first created.
            foreach (var b in s_batches)
            {
                if (b.OtherProps != null)
                    BindOther(b.OtherProps, 6 * s_visibleStride + b.VisibleOffset);
            }
            s_bindingsDirtyOther = false;
        }
        // Only with caster culling on does this path test the CPU cell lists and the camera's
        // culling mask. With it off, every batch that has instances and a mesh is sent, except
        // those the layer clip removes.
        bool cast = CasterCullOn;
        int lastRow = 0;
        if (cast)
        {
            // Batches with an index at or past the cell list's batch count have no cell verdict
            // and are never culled by it below.
            lastRow = s_cells.BatchCount;
            // Grows to a power of two, so a slowly rising batch count does not reallocate every
            // frame.
            if (s_otherVis.Length < lastRow) s_otherVis = new bool[Mathf.NextPowerOfTwo(Mathf.Max(1, lastRow))];
            // this camera's frustum against the cell lists
            s_cells.CullViews(s_otherPlanesV, 1, cp, sizeScale * QualitySettings.lodBias, 0f, s_otherVis, 0f);
        }
        // When SkyDepthKeep handles the camera, the frame is still counted and timed, and no
        // batches are sent from here.
        if (SkyDepthKeep(cam, cast, lastRow)) { s_otherRenders++; PhAcc(11, t0); return; }

        int mask = cam.cullingMask;
        int sent = 0;
        for (int b = 0; b < n; b++)
        {
            var bb = s_batches[b];
            if (bb.Count <= 0 || !HasMesh(bb)) continue;
            // The layer-mask test is bitwise, so a batch on layer 5 needs bit 5 of cullingMask
            // set.
            if (cast && ((mask & (1 << bb.Layer)) == 0 || (b < lastRow && !s_otherVis[b]))) continue;
            // spherical layer clip: a whole batch past its layer's distance is left out for this camera
            if (lcCount > 0 && BatchPastLayer(bb, s_layerCull, 0, cp)) { s_layerCutBatches++; continue; }
            sent++;
            // Property blocks are created on first use and bound at once, because the dirty flag
            // above only rebinds blocks that already exist.
            if (bb.OtherProps == null)
            {
                bb.OtherProps = new MaterialPropertyBlock();
                BindOther(bb.OtherProps, 6 * s_visibleStride + bb.VisibleOffset);
            }
            // Shadow casting is off here, so this camera's draw adds no shadow casters; only
            // colour and motion-vector output come from this path.
            var rp = new RenderParams(bb.Material)
            {
                motionVectorMode = MotionVectorGenerationMode.Camera,
                worldBounds = bb.World, layer = bb.Layer, renderingLayerMask = bb.RenderingLayerMask,
                receiveShadows = bb.ReceiveShadows, shadowCastingMode = ShadowCastingMode.Off,
                matProps = bb.OtherProps, camera = cam
            };
            // Args entry 6 * s_batchCap + b is the entry the clear kernel reset and the cull
            // dispatch filled for batch b.
            Graphics.RenderMeshIndirect(ref rp, bb.Mesh, s_argsBuf, 1, 6 * s_batchCap + b);
        }
        s_otherRenders++;
        s_otherSent += sent;
        if (IndirectStats.SplitOn) IndirectStats.NoteSplitOther(sent);
        }
        catch (System.Exception e)
        {
            // Draws issued before the exception stay queued, and the remaining batches are skipped
            // for this camera this frame.
            EasyBakeLog.Debug("[Indirect] other-camera view for '" + cam.name + "' threw: " + e.Message);
        }
        // Timing accumulates under phase 11 on both the success and the failure path.
        PhAcc(11, t0);
    }

    /// <summary>IndirectOtherCameraLayerCull: other cameras also honour their own per-layer
    /// cull distances.</summary>
    private static bool LayerCullOn => BelriNiaPlugin.IndirectOtherCameraLayerCull is { Value: true };

    /// <summary>32 layers, 4 per Vector4: the camera's spherical per-layer cull distances
    /// (0: that layer is not cut). The row is re-read at most once per second.</summary>
    /// <returns>how many layers the camera cuts.</returns>
    private static int FillLayerCull(Camera cam, Vector4[] dst, int at)
    {
        // All eight Vector4 are cleared first, so every early return leaves this camera with no
        // layer cut.
        for (int i = 0; i < 8; i++) dst[at + i] = Vector4.zero;
        // Only spherical layer culling is honoured; a camera with planar per-layer distances gets
        // no cut at all.
        if (!LayerCullOn || cam == null || !cam.layerCullSpherical) return 0;
        // There are eight cached camera slots: an existing slot is reused, otherwise a free slot
        // is taken, otherwise s_lcNext evicts round-robin.
        int s = -1;
        for (int i = 0; i < 8; i++)
            if (s_lcCam[i] == cam) { s = i; break; }
        if (s < 0)
        {
            for (int i = 0; i < 8; i++) if (s_lcCam[i] == null) { s = i; break; }
            if (s < 0) { s = s_lcNext; s_lcNext = (s_lcNext + 1) % 8; }
            s_lcCam[s] = cam;
            // A read time of -1 forces the distances to be read on this call.
            s_lcReadAt[s] = -1f;
            s_lcDist[s] = null;
            s_lcLayers[s] = 0;
        }
        float now = Time.unscaledTime;
        // The distances are re-read at most once per second of unscaled time, so a paused game
        // still refreshes them.
        if (now >= s_lcReadAt[s])
        {
            s_lcReadAt[s] = now + 1f;
            float[] row = cam.layerCullDistances;
            int n = 0;
            for (int i = 0; i < 32 && i < row.Length; i++)
                if (row[i] > 0f) n++;
            // The cut is logged only when the distances differ from the stored row. The first read
            // compares against null, so it is always logged.
            if (!SameDistances(row, s_lcDist[s])) SayLayerCut(cam, row, n);
            s_lcDist[s] = row;
            s_lcLayers[s] = n;
        }
        float[] d = s_lcDist[s];
        if (d == null || s_lcLayers[s] == 0) return 0;
        for (int i = 0; i < 32 && i < d.Length; i++)
        {
            float v = d[i];
            if (v <= 0f) continue;
            // Layer i goes to Vector4 i >> 2, component i & 3; for example, layer 9 lands in
            // dst[at + 2].y.
            var row = dst[at + (i >> 2)];
            row[i & 3] = v;
            dst[at + (i >> 2)] = row;
        }
        return s_lcLayers[s];
    }

    private static bool SameDistances(float[] a, float[] b)
    {
        // Two null arrays are equal. Arrays where one is null or the lengths differ are equal only
        // if they are the same reference, which here means false.
        if (a == null || b == null || a.Length != b.Length) return a == b;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>Spherical clip: whether the batch's world box lies beyond its layer's cull
    /// distance from <paramref name="pos"/>.</summary>
    private static bool BatchPastLayer(Batch b, Vector4[] table, int at, Vector3 pos)
    {
        // The & 31 keeps the index inside the 32-layer table.
        int l = b.Layer & 31;
        float d = table[at + (l >> 2)][l & 3];
        // Bounds.SqrDistance is measured to the nearest point of the box, so a camera inside the
        // box never cuts it. With d = 100 and the box 120 m away, 14400 > 10000 cuts the batch.
        return d > 0f && b.World.SqrDistance(pos) > d * d;
    }

    private static void SayLayerCut(Camera cam, float[] d, int n)
    {
        // The message names the option and, when a cut is active, lists each cut layer by name, or
        // by index when unnamed, with its distance.
        var sb = new StringBuilder("[Indirect] layer cut (1.2.490 IndirectOtherCameraLayerCull): camera '")
            .Append(cam.name).Append("' ");
        if (n == 0)
        {
            sb.Append("sets no per-layer cull distances: EBM draws it to its far clip, as before.");
            EasyBakeLog.Info(sb.ToString());
            return;
        }
        sb.Append(n).Append(" layer(s) cut (spherical):");
        // Counts how many current batches sit on a layer that has a positive distance, for the
        // summary at the end.
        int on = 0, batches = s_batches.Count;
        for (int i = 0; i < batches; i++)
        {
            int l = s_batches[i].Layer & 31;
            if (l < d.Length && d[l] > 0f) on++;
        }
        for (int i = 0; i < 32 && i < d.Length; i++)
            if (d[i] > 0f)
                sb.Append(' ').Append(string.IsNullOrEmpty(LayerMask.LayerToName(i)) ? i.ToString() : LayerMask.LayerToName(i))
                    .Append(' ').Append(d[i].ToString("0")).Append(" m;");
        sb.Append(" EBM batches on those layers now: ").Append(on).Append(" of ").Append(batches)
            .Append(" (their instances past the distance leave this camera only).");
        EasyBakeLog.Info(sb.ToString());
    }

    private static bool OnePassOn => BelriNiaPlugin.IndirectOneCullPass is { Value: true };

    /// <summary>Hands the cull program the local lights and the views of up to four other
    /// cameras seen last frame, so the main pass culls for them too.</summary>
    private static bool PrepareOnePass(ComputeShader cs)
    {
        // With one-pass off, both counts are zeroed, so the shader culls no extra views and
        // OnePassPreCull finds no slot to reuse.
        if (!OnePassOn)
        {
            cs.SetInt(IdOtherCount, 0);
            cs.SetInt(IdMergeLocal, 0);
            s_preCount = 0;
            s_seenCount = 0;
            return false;
        }
        // When cells are not fused, the lights, their sphere rows (row 7 of s_vis) and the face
        // cull are computed here; otherwise the existing s_local* values are uploaded as they
        // stand.
        if (!s_cellsFused) GatherLocalLights();
        bool merge = s_localCount > 0;
        if (merge)
        {
            if (!s_cellsFused)
            {
                s_cells.CullSpheres(s_localSpheres, s_localCount, Vector3.zero, 4f, s_vis, 7, s_cullCamPos, s_cullLodScale);
                CullFaces();
            }
            cs.SetVectorArray(IdLocalSpheres, s_localSpheres);
            cs.SetVectorArray(IdLocalCones, s_localCones);
            cs.SetVectorArray(IdLocalSin, s_localSinV);
            cs.SetInt(IdLocalCount, s_localCount);
        }
        cs.SetInt(IdMergeLocal, merge ? 1 : 0);
        s_preCount = 0;
        // These are the cameras OnePassPreCull recorded since the last pass, at most four. Each
        // entry is cleared as it is read, and destroyed or inactive cameras are dropped.
        for (int i = 0; i < s_seenCount; i++)
        {
            var c = s_seenCam[i];
            s_seenCam[i] = null;
            if (c == null || !c.isActiveAndEnabled) continue;
            // The same view-projection is stored in s_preVP, so OnePassPreCull can later check the
            // camera did not move after this pass.
            var vp = c.projectionMatrix * c.worldToCameraMatrix;
            GeometryUtility.CalculateFrustumPlanes(vp, s_prePlaneScratch);
            int slot = s_preCount++;
            for (int p = 0; p < 6; p++)
            {
                var pl = s_prePlaneScratch[p];
                s_prePlanes[slot * 6 + p] = new Vector4(pl.normal.x, pl.normal.y, pl.normal.z, pl.distance);
            }
            float halfTan = Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var cp = c.transform.position;
            // w equals lodBias / (2·tan(fov/2)), the same value OtherCameraPreCull computes as
            // sizeScale · lodBias.
            s_preCams[slot] = new Vector4(cp.x, cp.y, cp.z, QualitySettings.lodBias / (2f * Mathf.Max(halfTan, 0.01f)));
            s_preCam[slot] = c;
            s_preVP[slot] = vp;
            FillLayerCull(c, s_preLayerCull, slot * 8);
        }
        // Unused slots lose their camera and layer cut, so a camera from an earlier frame cannot
        // match a stale row.
        for (int j = s_preCount; j < 4; j++)
        {
            s_preCam[j] = null;
            for (int k = 0; k < 8; k++) s_preLayerCull[j * 8 + k] = Vector4.zero;
        }
        s_seenCount = 0;
        cs.SetVectorArray(IdOtherPlanes, s_prePlanes);
        cs.SetVectorArray(IdOtherCams, s_preCams);
        cs.SetVectorArray(IdOtherLayerCull, s_preLayerCull);
        cs.SetInt(IdOtherCount, s_preCount);
        // The results are valid only for this frame; OnePassPreCull rejects them on any other
        // frame.
        s_preFrame = Time.frameCount;
        return true;
    }

    /// <summary>Draws a camera from the view the main pass culled for it this frame, when its
    /// view-projection still matches; records the camera for the next frame's pass.</summary>
    private static bool OnePassPreCull(Camera cam)
    {
        if (!OnePassOn) return false;
        // The camera is recorded for the next pass even if this frame's rows cannot be used. Only
        // four are kept, so a fifth camera always takes its own pass.
        bool seen = false;
        for (int i = 0; i < s_seenCount; i++)
            if (s_seenCam[i] == cam) { seen = true; break; }
        if (!seen && s_seenCount < 4) s_seenCam[s_seenCount++] = cam;
        if (s_preFrame != Time.frameCount) return false;
        int pass = -1;
        for (int i = 0; i < s_preCount; i++)
            if (s_preCam[i] == cam) { pass = i; break; }
        if (pass < 0) return false;
        var vp = cam.projectionMatrix * cam.worldToCameraMatrix;
        // If the camera's matrix changed after the main pass, the rows were culled for a different
        // view; the miss is counted and the camera takes its own pass.
        if (!SameMatrix(vp, s_preVP[pass])) { PreMisses++; return false; }
        int n = s_batches.Count;
        // Slot pass uses args row 11 + pass, the same row FaceRow + k binds for the visibility
        // buffer.
        int pc = 11 + pass;
        int mask = cam.cullingMask;
        for (int b = 0; b < n; b++)
        {
            var bb = s_batches[b];
            // Unlike the own pass, the culling mask is applied here whether or not caster culling
            // is on.
            if (bb.Count <= 0 || (mask & (1 << bb.Layer)) == 0 || !HasMesh(bb)) continue;
            if (BatchPastLayer(bb, s_preLayerCull, pass * 8, s_preCams[pass])) { s_layerCutBatches++; continue; }
            // Four blocks are made at once, one per slot row, and are bound once; BindSlotProps
            // rebinds them when offsets change.
            if (bb.SlotProps == null)
            {
                bb.SlotProps = new MaterialPropertyBlock[4];
                for (int k = 0; k < 4; k++)
                {
                    bb.SlotProps[k] = new MaterialPropertyBlock();
                    Bind(bb.SlotProps[k], (FaceRow + k) * s_visibleStride + bb.VisibleOffset);
                }
            }
            var rp = new RenderParams(bb.Material)
            {
                motionVectorMode = MotionVectorGenerationMode.Camera,
                worldBounds = bb.World, layer = bb.Layer, renderingLayerMask = bb.RenderingLayerMask,
                receiveShadows = bb.ReceiveShadows, shadowCastingMode = ShadowCastingMode.Off,
                matProps = bb.SlotProps[pass], camera = cam
            };
            Graphics.RenderMeshIndirect(ref rp, bb.Mesh, s_argsBuf, 1, pc * s_batchCap + b);
        }
        PreHits++;
        return true;
    }

    /// <summary>
    /// Batches never drawn through one-pass have no slot blocks and are skipped.
    /// </summary>
    private static void BindSlotProps(Batch b)
    {
        if (b.SlotProps == null) return;
        for (int k = 0; k < 4; k++)
            Bind(b.SlotProps[k], (FaceRow + k) * s_visibleStride + b.VisibleOffset);
    }

    private static bool SameMatrix(in Matrix4x4 a, in Matrix4x4 b)
    {
        // The tolerance is relative: 1e-4 · (1 + |a|), so an element of 1000 may differ by about
        // 0.1 before the matrices count as different.
        for (int i = 0; i < 16; i++)
            if (Mathf.Abs(a[i] - b[i]) > 1e-4f * (1f + Mathf.Abs(a[i]))) return false;
        return true;
    }

    // -------------------------------------------------- local point lights, 4-wide

    private static bool LocalOn => CascadesOn && s_localCount > 0;

    /// <summary>Culls the cells against the local light spheres and dispatches the cull
    /// program in local-light mode.</summary>
    private static void CullLocal(ComputeShader cs, int kernel, int groups)
    {
        // Gathering runs here only when cells are not fused; otherwise the lights already gathered
        // are used.
        if (!s_cellsFused) GatherLocalLights();
        if (s_localCount == 0) return;
        if (!s_cellsFused)
        {
            // Sphere results go to row 7 of s_vis; the face cull is timed on its own under phase
            // 7.
            s_cells.CullSpheres(s_localSpheres, s_localCount, Vector3.zero, 4f, s_vis, 7, s_cullCamPos, s_cullLodScale);
            long t0 = PhT();
            CullFaces();
            PhAcc(7, t0);
        }
        cs.SetVectorArray(IdLocalSpheres, s_localSpheres);
        cs.SetVectorArray(IdLocalCones, s_localCones);
        cs.SetVectorArray(IdLocalSin, s_localSinV);
        cs.SetInt(IdLocalCount, s_localCount);
        // View mode 2 is the local-light cull and is reset to 0 after the dispatch, as in the
        // other-camera pass.
        cs.SetInt(EbmIndirectAssets.IdViewMode, 2);
        cs.Dispatch(kernel, Mathf.Min(groups, 65535), Mathf.Max(1, Mathf.CeilToInt(groups / 65535f)), 1);
        cs.SetInt(EbmIndirectAssets.IdViewMode, 0);
    }

    /// <summary>The up to four LightLod lights that get shadows, in the layout the kernel
    /// reads: spheres, spot cones (w = -2 for a point light) and cone sines.</summary>
    private static void GatherLocalLights()
    {
        s_localCount = 0;
        if (!CascadesOn) return;
        // The reflection lookup runs once; a failure leaves s_lightLods null for all later calls.
        if (!s_lightLodLooked)
        {
            s_lightLodLooked = true;
            try
            {
                // Reads LightLod's private static set of instances and builds a field accessor for
                // each instance's Light.
                s_lightLods = AccessTools.Field(typeof(LightLod), "m_lights")?.GetValue(null) as HashSet<LightLod>;
                s_lodLight = AccessTools.FieldRefAccess<LightLod, Light>("m_light");
            }
            catch (Exception e)
            {
                s_lightLods = null;
                EasyBakeLog.Debug("[Indirect] local shadows: LightLod's light list is not readable (" + e.Message + ")");
            }
            NoteLocalState(s_lightLods != null
                ? "on: casters for the 4 nearest point / spot lights LightLod gives shadows " +
                  "(a 5th or later shadowed light shadows live pieces only, not baked ones)"
                : "off: vanilla LightLod's light list is missing on this game version");
        }
        if (s_lightLods == null) return;
        int shadows = LightLod.m_shadowLimit;
        // A negative shadow limit takes all four slots, and a limit of 0 gathers no lights.
        int want = shadows >= 0 ? Mathf.Min(4, shadows) : 4;
        if (want <= 0) return;
        // The draw camera's position is passed to the gather; without a draw camera the world
        // origin is used.
        var cam = s_drawCamera != null ? s_drawCamera.transform.position : Vector3.zero;
        if (LightsSweptOn) GatherSwept(want, cam);
        else
        {
            foreach (var l in s_lightLods) GatherOne(l, want, cam);
        }
        for (int i = 0; i < s_localCount; i++)
        {
            var l = s_local[i];
            var p = l.transform.position;
            s_localSpheres[i] = new Vector4(p.x, p.y, p.z, l.range);
            if (l.type == LightType.Spot)
            {
                // The half angle is clamped to 0.1°..89.9°. For example, a spotAngle of 60 gives
                // 30°, with cos 0.866 stored in the cone and sin 0.5 in s_localSinV.
                float ha = Mathf.Clamp(l.spotAngle * 0.5f, 0.1f, 89.9f) * Mathf.Deg2Rad;
                var f = l.transform.forward;
                s_localCones[i] = new Vector4(f.x, f.y, f.z, Mathf.Cos(ha));
                s_localSinV[i] = new Vector4(Mathf.Sin(ha), 0f, 0f, 0f);
            }
            else
            {
                // The positive clamped cosine can never equal -2, so w = -2 unambiguously marks a
                // point light.
                s_localCones[i] = new Vector4(0f, 0f, 0f, -2f);
                s_localSinV[i] = Vector4.zero;
            }
        }
        // Unused slots get a zero sphere and the point-light marker, so the kernel reads defined
        // values for all four entries.
        for (int i = s_localCount; i < 4; i++)
        {
            s_local[i] = null;
            s_localSpheres[i] = Vector4.zero;
            s_localCones[i] = new Vector4(0f, 0f, 0f, -2f);
            s_localSinV[i] = Vector4.zero;
        }
    }

    /// <summary>Whether a sphere is not entirely outside any of the cell camera's six planes.</summary>
    private static bool SphereInCamera(Vector3 c, float r)
    {
        // A sphere counts as outside only when it lies wholly behind one plane; a sphere
        // straddling a corner still passes.
        for (int i = 0; i < 6; i++)
            if (s_cam[i].GetDistanceToPoint(c) < -r) return false;
        return true;
    }

    private static bool DirtyScanOn => BelriNiaPlugin.IndirectLocalDirtyScan is { Value: true };

    private static bool DirtyScanRelaxed => BelriNiaPlugin.IndirectLocalDirtyScanRelaxed is { Value: true };

    /// <summary>Whether a caster slot's recorded signature still matches; a mismatch is
    /// counted by reason in <see cref="s_dsRefused"/>.</summary>
    private static bool SlotUnchanged(CasterSlot s, int nb)
    {
        // Reasons are tested in order, and only the first failing one is counted: 0 means no
        // signature, 1 a changed cell verdict, 2 a moved light, 3 a new bind epoch, 4 a changed
        // batch count, 5 a merge or leader change, and 6 to 9 light geometry.
        int code = -1;
        var sphere = s_localSpheres[s.LightIndex];
        if (!s.SigOk) code = 0;
        else if (!s_cellVerdictSame) code = 1;
        else if (s_localMoved.Count != 0) code = 2;
        else if (s.SigEpoch != s_bindEpoch) code = 3;
        else if (s.SigNb != nb) code = 4;
        else if (s.SigMerge != s_mergeActive || s.SigLeader != s_casterLeader) code = 5;
        else if (!DirtyScanRelaxed)
        {
            var st = s.SigSphere;
            if (st.x != sphere.x || st.y != sphere.y || st.z != sphere.z) code = 6;
            else if (st.w != sphere.w) code = 7;
            else if (s.SigCone != s_localCones[s.LightIndex]) code = 8;
            else if (s.SigSin != s_localSinV[s.LightIndex]) code = 9;
        }
        if (code >= 0) { s_dsRefused[code]++; return false; }
        return true;
    }

    /// <summary>Whether the slot's recorded rows must be redone: a row that now casts into the
    /// slot is missing, or more than 8 (and over a quarter) of its records went stale.</summary>
    private static bool ScanWouldRedo(CasterSlot s, int nb)
    {
        // A row that now casts into the slot but was not recorded forces a redo at once; rows
        // recorded but no longer wanted are only counted.
        int stale = 0;
        for (int b = 0; b < nb; b++)
        {
            bool wants = CasterRowCasts(b) && CasterRowWantsSlot(s, b);
            if (wants && !s.Rec[b]) return true;
            if (!wants && s.Rec[b]) stale++;
        }
        // Both limits must hold: with RecCount 40, 9 stale rows give 36 > 40, so no redo; 11 stale
        // rows give 44 > 40, so a redo.
        return stale > 8 && stale * 4 > s.RecCount;
    }

    private static void StampSlot(CasterSlot s, int nb)
    {
        // Stores exactly the values SlotUnchanged compares, so a later call passes only if none of
        // them changed.
        int li = s.LightIndex;
        s.SigOk = true;
        s.SigEpoch = s_bindEpoch;
        s.SigNb = nb;
        s.SigMerge = s_mergeActive;
        s.SigLeader = s_casterLeader;
        s.SigSphere = s_localSpheres[li];
        s.SigCone = s_localCones[li];
        s.SigSin = s_localSinV[li];
    }

    /// <summary>
    /// A missing config entry leaves face culling on.
    /// </summary>
    private static bool FacesOn => BelriNiaPlugin.IndirectPointFaces == null || BelriNiaPlugin.IndirectPointFaces.Value;

    /// <summary>Culls the cell lists against the six shadow faces of every local light
    /// (IndirectPointFaces).</summary>
    private static void CullFaces()
    {
        // s_faceWidth is set only after the cull succeeds, so FaceVis treats every batch as
        // visible until then.
        int rows = PrepareFaces();
        if (rows == 0) return;
        s_cells.CullViews(s_facePlanes, rows, s_cullCamPos, s_cullLodScale, 0f, s_faceVis, 0f);
        s_faceWidth = s_cells.BatchCount;
    }

    /// <summary>The planes of each local light's six 92° shadow faces, pushed out by 1 m.</summary>
    private static int PrepareFaces()
    {
        // The width is cleared first, so an early return makes FaceVis answer true for every
        // batch.
        s_faceWidth = 0;
        if (!FacesOn || s_localCount == 0) return 0;
        for (int k = 0; k < s_localCount; k++)
        {
            var l = s_local[k];
            var p = l.transform.position;
            // The near plane is at least 0.01, and the far plane at least twice the near plane, so
            // the projection never gets a zero or inverted depth range.
            float near = Mathf.Max(0.01f, l.shadowNearPlane);
            float far = Mathf.Max(near * 2f, l.range);
            for (int f = 0; f < 6; f++)
            {
                // The -1 z scale flips the light-space view to the look-down-negative-z convention
                // that Matrix4x4.Perspective expects. A 92° field of view makes the six faces
                // overlap slightly at their edges.
                var view = Matrix4x4.TRS(p, FaceRot[f], new Vector3(1f, 1f, -1f)).inverse;
                GeometryUtility.CalculateFrustumPlanes(Matrix4x4.Perspective(92f, 1f, near, far) * view, s_faceScratch);
                for (int i = 0; i < 6; i++)
                {
                    var pl = s_faceScratch[i];
                    // Raising the distance by 1 moves each inward-facing plane 1 m outward, so the
                    // face frustum grows by 1 m on every side.
                    pl.distance += 1f;
                    // Planes are stored as light k, face f, plane i at index (k · 6 + f) · 6 + i.
                    s_facePlanes[(k * 6 + f) * 6 + i] = pl;
                }
            }
        }
        int rows = s_localCount * 6;
        int width = Mathf.Max(1, s_cells.BatchCount);
        // There is one bool per face row per batch; for example, 4 lights × 6 faces × 300 batches
        // gives 7200, grown to 8192.
        if (s_faceVis.Length < rows * width) s_faceVis = new bool[Mathf.NextPowerOfTwo(rows * width)];
        return rows;
    }

    private static bool FaceVis(int k, int f, int i)
    {
        // With no face data yet, or a batch index past the culled width, the batch counts as
        // visible.
        return s_faceWidth == 0 || i >= s_faceWidth || s_faceVis[(k * 6 + f) * s_faceWidth + i];
    }

    private static bool SlotWants(CasterSlot s, int i)
    {
        // With caster culling off, every batch is wanted by every slot.
        if (!CasterCullOn) return true;
        // The light's sphere row (7 + light index) must see the batch. A negative Face means the
        // slot is not tied to one face, so the sphere test alone decides.
        if (!VisRow(7 + s.LightIndex, i)) return false;
        return s.Face < 0 || FaceVis(s.LightIndex, s.Face, i);
    }
}
