/*
 * Builds a depth pyramid for the main camera just before it renders and hands it to a later
 * culling pass, which hides batches the pyramid shows to be behind nearer geometry.
 * DepthCullPreCull records the pyramid into a command buffer attached to that camera and stores
 * the matrix, pose and frame it was built from. DepthCullBind later checks those stored values
 * through GuardPasses and binds either the real pyramid or a dummy. The vertical orientation of
 * the depth comes from OrientFromApi or is learned by OrientSelfTest. Async readbacks feed the
 * hidden flags back to the CPU, pause the pyramid when it hides little, and fill a census logged
 * every 30 s.
 */
using System;
using BepInEx.Configuration;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    // Occlusion culling (E2): a compute pass builds a depth pyramid every frame
    // from the main camera's depth (the resolved depth at BeforeLighting on the
    // deferred path, the depth texture at AfterDepthTexture on forward), and the
    // culling pass hides what lies behind it. The depth orientation comes from
    // the graphics API (Direct3D 11/12) or from a self-test against the scene;
    // until it is known, nothing is hidden. A camera that moved or turned since
    // the pyramid was built skips the test for that frame.
    internal static partial class EbmIndirect
    {
        /// <summary>
        /// Subscribed to Camera.onPreRender by HookDepthCull, so it runs before every camera
        /// renders and has to filter down to the main camera itself.
        /// </summary>
        private static void DepthCullPreCull(Camera cam)
        {
            // Once both features are off, this drops the buffer and sets s_dcCb to null, so the
            // message is logged only once per switch-off.
            if (s_dcCb != null && !DepthCullWanted && !WaterOcclWanted) { DetachDepthCull(); EasyBakeLog.Info("[DepthCull] off: the depth pyramid's command buffer left the camera"); }
            if (!DepthCullWanted && !WaterOcclWanted) return;
            // Only the camera from Utils.GetMainCamera() is used, so the pyramid and the stored
            // pose always describe the main view.
            if (cam == null || cam != Utils.GetMainCamera()) return;
            if (!DepthCullCapable()) return;
            try
            {
                bool deferred = cam.actualRenderingPath == RenderingPath.DeferredShading;
                // On the forward path, the depth texture must already be requested by someone
                // else; otherwise no command buffer is attached this frame.
                if (!deferred && (cam.depthTextureMode & (DepthTextureMode.Depth | DepthTextureMode.DepthNormals)) == 0)
                {
                    DcWarn("the main camera renders forward (" + cam.actualRenderingPath + ") with no depth texture, and EBM does not add a depth pass for it");
                    return;
                }
                CameraEvent ev = deferred ? CameraEvent.BeforeLighting : CameraEvent.AfterDepthTexture;
                // A new camera or a change of rendering path rebuilds the buffer. DetachDepthCull
                // also clears s_pyrValid, so a pyramid from the old setup is never bound.
                if (s_dcCam != cam || s_dcEvent != ev)
                {
                    DetachDepthCull();
                    s_dcCam = cam; s_dcEvent = ev; s_dcDeferred = deferred;
                    s_dcCb = new CommandBuffer { name = "EBM depth pyramid (E2)" };
                    cam.AddCommandBuffer(ev, s_dcCb);
                    EasyBakeLog.Info("[DepthCull] depth source: " + (deferred ? "the deferred GBuffer depth (resolved) at BeforeLighting" : "the forward depth texture at AfterDepthTexture") + ", no extra depth pass (1.2.285)");
                }
                // While the camera is moving (2 m / 3 deg since the last
                // frame), or the low-yield pause holds, no pyramid is built.
                var camTr = cam.transform;
                Vector3 curCamPos = camTr.position;
                Quaternion curCamRot = camTr.rotation;
                // Compared with the pose seen at the previous call, which is overwritten on the
                // next line. Moving 1.5 m gives 2.25, under 4, so the pyramid is built; moving 2.5
                // m gives 6.25, so it is skipped.
                bool liveMoving = (curCamPos - s_dcLastCamPos).sqrMagnitude > 4f || Quaternion.Angle(curCamRot, s_dcLastCamRot) > 3f;
                s_dcLastCamPos = curCamPos; s_dcLastCamRot = curCamRot;
                if (liveMoving || Time.unscaledTime < s_dcPauseUntil)
                {
                    // The buffer stays attached but empty, so it does no GPU work. s_pyrFrame is
                    // not refreshed, so after one frame the bind guard sees the pyramid as stale.
                    s_dcCb.Clear();
                    if (liveMoving) { System.Threading.Interlocked.Increment(ref w_dcSkipMove); }
                    else { System.Threading.Interlocked.Increment(ref w_dcSkipPause); }
                    return;
                }
                // If EnsurePyramid reports false, nothing is recorded and the stored pyramid pose
                // is left as it was.
                if (!EnsurePyramid(cam.pixelWidth, cam.pixelHeight)) return;
                EnsureCounters();
                // Matrix of this frame, taken now: the pass that uses it runs
                // at the latest next frame, and the camera may have moved or
                // turned by then.
                Matrix4x4 gpuProj = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true);
                // The same view-projection is used to record the pyramid and, through s_pyrVP, by
                // the culling pass. This keeps both sides projecting into the same pyramid space.
                Matrix4x4 vp = gpuProj * cam.worldToCameraMatrix;
                RecordPyramid(vp, cam);
                // The pose of the previous pyramid is kept so that GuardPasses can also reject a
                // jump between two consecutive pyramids.
                s_prevPos = s_pyrPos; s_prevRot = s_pyrRot;
                s_pyrVP = vp;
                s_pyrPos = cam.transform.position; s_pyrRot = cam.transform.rotation; s_pyrFov = cam.fieldOfView;
                s_pyrCamW = cam.pixelWidth; s_pyrCamH = cam.pixelHeight;
                // s_pyrFrame is what the staleness checks in DepthCullBind and GuardPasses compare
                // against Time.frameCount.
                s_pyrFrame = Time.frameCount; s_pyrValid = true;
                // Until the orientation is known, or under Verify while an
                // orientation from the API is not yet cross-checked, it is
                // tested against the scene.
                if (!s_orientOk || s_orientFromApi && !s_orientCrossChecked && DepthCullVerifyOn != null && DepthCullVerifyOn.Value) OrientSelfTest(cam, vp, gpuProj);
                else RegCheck(cam, vp, gpuProj);
            }
            catch (Exception ex)
            {
                // Any failure drops the buffer. The next pre-render call builds a new one if the
                // features are still wanted.
                DcWarn("the pyramid build failed: " + ex.Message);
                DetachDepthCull();
            }
        }

        // The pyramid: copy the depth into level 0, reduce it level by level,
        // then copy the levels into the pyramid's mips. The water tiles' pass
        // follows, and under Verify the re-test of the last frame's list.
        private static void RecordPyramid(Matrix4x4 vp, Camera cam)
        {
            // The buffer is cleared and fully re-recorded each frame, so only this frame's
            // commands run.
            CommandBuffer cbp = s_dcCb;
            cbp.Clear();
            int w = s_pyrW, h = s_pyrH;
            // The source is the resolved depth on the deferred path and the camera depth texture
            // on forward, matching the event chosen in DepthCullPreCull.
            cbp.SetComputeTextureParam(s_hiz, s_kCopy, IdHiZSrc, s_dcDeferred ? new RenderTargetIdentifier(BuiltinRenderTextureType.ResolvedDepth) : new RenderTargetIdentifier(IdCameraDepth));
            cbp.SetComputeTextureParam(s_hiz, s_kCopy, IdHiZDst, s_levels[0]);
            // Level 0 is given both the camera's pixel size and its own size, so the copy kernel
            // can map between the two resolutions.
            cbp.SetComputeIntParams(s_hiz, IdHiZSizes, new int[] { cam.pixelWidth, cam.pixelHeight, w, h });
            // Thread groups of 8×8 are rounded up: a width of 1000 gives 125 groups and 1001 gives
            // 126.
            cbp.DispatchCompute(s_hiz, s_kCopy, (w + 7) / 8, (h + 7) / 8, 1);
            // Each level is built only from the one before it, so the levels must be recorded in
            // ascending order.
            for (int lvl = 1; lvl < s_levels.Length; lvl++)
            {
                RenderTexture prev = s_levels[lvl - 1], cur = s_levels[lvl];
                cbp.SetComputeTextureParam(s_hiz, s_kReduce, IdHiZSrc, prev);
                cbp.SetComputeTextureParam(s_hiz, s_kReduce, IdHiZDst, cur);
                cbp.SetComputeIntParams(s_hiz, IdHiZSizes, new int[] { prev.width, prev.height, cur.width, cur.height });
                cbp.DispatchCompute(s_hiz, s_kReduce, (cur.width + 7) / 8, (cur.height + 7) / 8, 1);
            }
            // The separate level textures are copied into the mips of s_pyramid, one slice per
            // level, so the culling pass can sample a single mipped texture.
            for (int mip = 0; mip < s_pyrLevels; mip++)
                cbp.CopyTexture(s_levels[mip], 0, 0, s_pyramid, 0, mip);
            WaterOcclRecord(cbp, vp, cam);
            // The re-test runs only under Verify, after the orientation is known, and when all
            // three instance and batch buffers exist.
            bool hasV = DepthCullVerifyOn != null && DepthCullVerifyOn.Value && s_orientOk && s_instBuf != null && s_instBatchBuf != null && s_batchBuf != null;
            if (hasV)
            {
                // The lists are double-buffered. DepthCullBind writes one list and then toggles
                // s_verifyFlip, so the buffer picked here is the one the culling pass wrote on the
                // previous bind. The aux buffers are picked the same way.
                GraphicsBuffer verifyIn = s_verifyFlip ? s_verifyA : s_verifyB;
                cbp.SetComputeTextureParam(s_hiz, s_kVerify, IdHiZ, s_pyramid);
                cbp.SetComputeMatrixParam(s_hiz, IdHiZVP, vp);
                cbp.SetComputeVectorParam(s_hiz, IdHiZSize, new Vector4(w, h, s_pyrLevels, 1f));
                // The x component carries the orientation: 1 when depth is v flipped, 0 when
                // straight. The y component carries DepthBias.
                cbp.SetComputeVectorParam(s_hiz, IdHiZOpts, new Vector4(s_flipV ? 1f : 0f, DepthBias, 0f, 4096f));
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdVerifyIn, verifyIn);
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdInstV, s_instBuf);
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdInstBatchV, s_instBatchBuf);
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdBatchesV, s_batchBuf);
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdHiZStats, s_vstats);
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdOccl, s_occl);
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdVerifyOut, DummyU());
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdVerifyAuxIn, s_verifyFlip ? s_auxA : s_auxB);
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdVerifyAux, AuxDummy());
                cbp.SetComputeBufferParam(s_hiz, s_kVerify, IdFalseStreak, s_streak);
                Vector3 camPos = cam.transform.position;
                // The current camera position is passed, not the pyramid's, so the re-test judges
                // last frame's list from where the camera is now.
                cbp.SetComputeVectorParam(s_hiz, IdHiZCamPos, new Vector4(camPos.x, camPos.y, camPos.z, 0f));
                cbp.SetComputeIntParam(s_hiz, IdVerifyMax, 4096);
                cbp.DispatchCompute(s_hiz, s_kVerify, 64, 1, 1);
            }
        }

        // Binds the pyramid for the culling pass about to be dispatched. The
        // hidden list is cleared first; when the guards refuse, a dummy
        // texture and a zero size go in, and nothing is hidden.
        private static void DepthCullBind(ComputeShader cs, int kernel, Camera cam)
        {
            bool ok = false;
            // The pyramid must exist, be valid, and be from this or the last frame. Otherwise none
            // of the hidden-list buffers are bound and only the dummy path below runs.
            if (DepthCullWanted && s_dcCapable && s_pyramid != null && s_occl != null && s_pyrValid && Time.frameCount - s_pyrFrame <= 1)
            {
                System.Threading.Interlocked.Increment(ref w_dcFrames);
                // Picks the list this frame's culling pass writes; RecordPyramid reads the same
                // list on the following frame after the flip.
                GraphicsBuffer verifyOut = s_verifyFlip ? s_verifyB : s_verifyA;
                s_hiz.SetInt(IdHiZBatchCount, s_batchCap);
                s_hiz.SetBuffer(s_kClear, IdOccl, s_occl);
                s_hiz.SetBuffer(s_kClear, IdHiZStats, s_stats);
                s_hiz.SetBuffer(s_kClear, IdVerifyOut, verifyOut);
                s_hiz.SetTexture(s_kClear, IdHiZ, DummyTex());
                // One group of 64 per 64 batches, with at least 8 batches counted: a cap of 1000
                // gives 16 groups, and a cap of 0 gives 1.
                s_hiz.Dispatch(s_kClear, Mathf.Max(1, (Mathf.Max(s_batchCap, 8) + 63) / 64), 1, 1);
                cs.SetBuffer(kernel, IdOccl, s_occl);
                cs.SetBuffer(kernel, IdHiZStats, s_stats);
                cs.SetBuffer(kernel, IdVerifyOut, verifyOut);
                cs.SetBuffer(kernel, IdVerifyAux, s_verifyFlip ? s_auxB : s_auxA);
                // Toggled on every bind that passes the outer check, even when GuardPasses then
                // refuses, so the two lists keep alternating.
                s_verifyFlip = !s_verifyFlip;
                // The guards run after the clear, so a refusal still leaves the flags cleared and
                // the culling pass hides nothing.
                ok = GuardPasses(cam);
                if (ok) System.Threading.Interlocked.Increment(ref w_dcOn);
            }
            cs.SetTexture(kernel, IdHiZ, ok ? (Texture)s_pyramid : DummyTex());
            cs.SetMatrix(IdHiZVP, s_pyrVP);
            cs.SetVector(IdHiZSize, ok ? new Vector4(s_pyrW, s_pyrH, s_pyrLevels, 1f) : Vector4.zero);
            // The w component is the near band in metres, taken from DepthCullNearM and 8 when
            // that setting is not bound.
            cs.SetVector(IdHiZCam, new Vector4(s_pyrPos.x, s_pyrPos.y, s_pyrPos.z, DepthCullNearM != null ? DepthCullNearM.Value : 8f));
            cs.SetVector(IdHiZOpts, new Vector4(s_flipV ? 1f : 0f, DepthBias, (DepthCullVerifyOn != null && DepthCullVerifyOn.Value) ? 1f : 0f, 4096f));
            // Only a frame that bound the real pyramid triggers the census after dispatch.
            s_dcCensusDue = ok;
        }

        /// <summary>
        /// Called after the culling dispatch. It runs the census at most once per bind that passed
        /// the guards, because the flag is reset here.
        /// </summary>
        private static void DepthCullAfterDispatch()
        {
            if (s_dcCensusDue) { s_dcCensusDue = false; DepthCullCensus(); }
        }

        // The low-yield pause: three reads in a row that hid under PauseShare
        // of what they tested stop the pyramid for 20 s (never under Verify).
        private static void DcYield(uint tested, uint hidden)
        {
            // Reads with fewer than 16 tested samples leave the streak unchanged, and Verify never
            // pauses.
            if (tested < 16u || (DepthCullVerifyOn != null && DepthCullVerifyOn.Value)) return;
            // With 200 tested, a read counts as low when fewer than 200 × PauseShare were hidden.
            // Any read at or above that level resets the streak to zero.
            if (hidden < tested * PauseShare) s_dcLowReads++; else s_dcLowReads = 0;
            if (s_dcLowReads >= 3)
            {
                s_dcLowReads = 0;
                // Uses unscaled time, so the 20 s pass even while game time is paused or slowed.
                s_dcPauseUntil = Time.unscaledTime + 20f;
                if (!s_dcSaidPause) { s_dcSaidPause = true; EasyBakeLog.Info("[DepthCull] paused for " + 20 + " s: the last " + 3 + " reads hid under " + PauseShare.ToString("P0") + " of what they tested (no pyramid built while paused; tried again after). Shown once; the Debug census counts later pauses"); }
            }
        }

        // The pyramid is used only while it is from this or the last frame,
        // the orientation is known, the screen size and field of view match,
        // the player is not teleporting, and the camera moved under 2 m and
        // turned under 3 degrees.
        private static bool GuardPasses(Camera cam)
        {
            // Checks that the pyramid is no older than one frame. A skipped build (moving, paused)
            // therefore disables culling from the second frame on.
            if (!s_pyrValid || Time.frameCount - s_pyrFrame > 1) { System.Threading.Interlocked.Increment(ref w_dcGuardStale); return false; }
            if (!s_orientOk) { System.Threading.Interlocked.Increment(ref w_dcGuardOrient); return false; }
            // The field of view is compared approximately because it is a float. The pixel size
            // must match exactly.
            if (cam.pixelWidth != s_pyrCamW || cam.pixelHeight != s_pyrCamH || !Mathf.Approximately(cam.fieldOfView, s_pyrFov)) { System.Threading.Interlocked.Increment(ref w_dcGuardSize); return false; }
            Player player = Player.m_localPlayer;
            if (player != null && player.IsTeleporting()) { System.Threading.Interlocked.Increment(ref w_dcGuardTeleport); return false; }
            // Both the jump between the last two pyramids and the move since this pyramid must
            // stay under 2 m. For example, 1.5 m gives 2.25 and passes, while 2.1 m gives 4.41 and
            // fails.
            if ((s_pyrPos - s_prevPos).sqrMagnitude > 4f || (cam.transform.position - s_pyrPos).sqrMagnitude > 4f) { System.Threading.Interlocked.Increment(ref w_dcGuardMove); return false; }
            if (Quaternion.Angle(s_pyrRot, s_prevRot) > 3f || Quaternion.Angle(cam.transform.rotation, s_pyrRot) > 3f) { System.Threading.Interlocked.Increment(ref w_dcGuardTurn); return false; }
            return true;
        }

        // Direct3D 11 and 12: the depth is known to come out v flipped, and
        // culling goes on at once; the self-test only cross-checks it.
        private static void OrientFromApi()
        {
            // Called to seed the orientation. On other APIs s_orientOk is left as it is, so the
            // self-test has to establish it.
            GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
            s_orientFromApi = api == GraphicsDeviceType.Direct3D11 || api == GraphicsDeviceType.Direct3D12;
            if (!s_orientFromApi) return;
            s_flipV = true;
            s_orientOk = true;
            if (!s_orientApiSaid)
            {
                s_orientApiSaid = true;
                EasyBakeLog.Info(string.Format("[DepthCull] occlusion culling ON: depth orientation from the graphics API ({0}: v flipped); the self-test only cross-checks it in Verify (1.2.310)", api));
            }
        }

        // The orientation, learned from the scene: up to eight rays from a
        // camera that stands still, level 0 of the pyramid read back, and
        // each hit scored straight and v flipped. Three decisive, agreeing
        // tries in a row turn culling on. Under an orientation from the API
        // it is a one-time cross-check.
        private static void OrientSelfTest(Camera cam, Matrix4x4 vp, Matrix4x4 gpuProj)
        {
            // Only one readback is in flight at a time, and tries are spaced by s_orientNext.
            if (s_orientPending || Time.unscaledTime < s_orientNext) return;
            if (s_levels.Length == 0) return;
            {
                Transform ct = cam.transform;
                // Still means under 0.1 m (0.01 squared) and under 0.5° since the previous call.
                // Because the reference pose is updated on every call, a camera needs two calls in
                // a row at rest before a test starts.
                bool still = (ct.position - s_orientLastPos).sqrMagnitude < 0.01f && Quaternion.Angle(ct.rotation, s_orientLastRot) < 0.5f;
                s_orientLastPos = ct.position; s_orientLastRot = ct.rotation;
                if (!still) return; // moving or spinning: nothing to compare on
            }
            // The 2 s spacing is set only once the camera is still, so a moving camera is checked
            // again on the next call.
            s_orientNext = Time.unscaledTime + 2f;
            // The layer mask is built once, on the first test, and reused afterwards.
            if (s_solidMask == -1) s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            s_orientN = 0;
            // The eight fixed viewport points: row holds the y coordinates and col the x
            // coordinates, paired by index.
            float[] row = { 0.3f, 0.7f, RxBias, 0.75f, 0.6f, 0.4f, 0.8f, 0.2f };
            float[] col = { 0.45f, 0.45f, 0.2f, 0.8f, 0.15f, 0.85f, 0.3f, 0.7f };
            for (int i = 0; i < row.Length && s_orientN < 8; i++)
            {
                RaycastHit hit;
                // Rays that hit nothing within OrientMaxM on the solid layers are skipped;
                // triggers are ignored.
                if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(col[i], row[i], 0f)), out hit, OrientMaxM, s_solidMask, QueryTriggerInteraction.Ignore)) continue;
                Vector4 clip = vp * new Vector4(hit.point.x, hit.point.y, hit.point.z, 1f);
                // Hits at or behind the camera plane have no usable screen position.
                if (clip.w <= 0.01f) continue;
                // The eye depth is the distance along the camera's forward axis, the same quantity
                // EyeFromRaw recovers from raw depth.
                float dist = Vector3.Dot(hit.point - cam.transform.position, cam.transform.forward);
                // Normalized device coordinates are mapped to 0..1: a y/w of -0.5 gives Uv 0.25.
                s_orientSamples[s_orientN++] = new OrientSample { Uv = clip.y / clip.w * 0.5f + 0.5f, UvX = clip.x / clip.w * 0.5f + 0.5f, EyeDepth = dist };
            }
            // At least two hits are needed, since a decisive result needs two votes.
            if (s_orientN < 2) return;
            s_orientPending = true;
            RenderTexture readback = s_levels[0];
            int L0w = readback.width, L0h = readback.height;
            float p22 = gpuProj.m22, p23 = gpuProj.m23;
            bool rev = SystemInfo.usesReversedZBuffer;
            int n = s_orientN;
            // The delegate works on its own copy of the samples and count, taken at request time.
            OrientSample[] samples = (OrientSample[])s_orientSamples.Clone();
            AsyncGPUReadback.Request(readback, 0, TextureFormat.RFloat, delegate (AsyncGPUReadbackRequest req)
            {
                s_orientPending = false;
                if (req.hasError) return;
                NativeArray<float> data = req.GetData<float>(0);
                int voteA = 0, voteB = 0; float errA = 0f, errB = 0f;
                for (int i = 0; i < n; i++)
                {
                    OrientSample s = samples[i];
                    // Each sample is read at two rows: straight (yA) and v flipped (yB). With Uv
                    // 0.25 and a height of 540, yA is 135 and yB is 405.
                    int x = Mathf.Clamp((int)(s.UvX * L0w), 0, L0w - 1);
                    int yA = Mathf.Clamp((int)(s.Uv * L0h), 0, L0h - 1);
                    int yB = Mathf.Clamp((int)((1f - s.Uv) * L0h), 0, L0h - 1);
                    float eA = Rel(EyeFromRaw(data[yA * L0w + x], p22, p23, rev), s.EyeDepth);
                    float eB = Rel(EyeFromRaw(data[yB * L0w + x], p22, p23, rev), s.EyeDepth);
                    // An orientation matches a sample when its depth is within 15 % of the ray's
                    // distance.
                    bool hideA = eA <= 0.15f, hideB = eB <= 0.15f;
                    // A sample votes only when exactly one orientation matches it; samples where
                    // both or neither match give no vote.
                    if (hideA && !hideB) voteA++; else if (hideB && !hideA) voteB++;
                    // Each error is capped at 9.99 for the mean, which is only logged.
                    errA += Mathf.Min(eA, 9.99f); errB += Mathf.Min(eB, 9.99f);
                }
                errA /= n; errB /= n;
                bool favorFlip = voteB > voteA;
                // Decisive means at least two votes on one side and none on the other: 3 to 0 is
                // decisive, 3 to 1 is not.
                bool decisive = voteB >= 2 && voteA == 0 || voteA >= 2 && voteB == 0;
                // minErr only picks the verdict text in the log: a decisive try names an
                // orientation, any other try logs no verdict.
                float minErr = decisive ? 0f : 1f;
                s_orientTries++;
                // Under the API orientation, undecided tries are ignored. The first decisive try
                // ends the cross-check and overrides s_flipV if it disagrees.
                if (s_orientFromApi)
                {
                    if (!decisive) return;
                    s_orientCrossChecked = true;
                    if (favorFlip == s_flipV)
                    {
                        EasyBakeLog.Info(string.Format("[DepthCull] orientation cross-check agrees with the graphics API ({0}; {1} ray(s), votes straight {2} / flipped {3})", favorFlip ? "flipped" : "straight", n, voteA, voteB));
                        return;
                    }
                    s_flipV = favorFlip;
                    EasyBakeLog.Warn(string.Format("[DepthCull] orientation cross-check DISAGREES with the graphics API: the self-test says {0} ({1} ray(s), votes straight {2} / flipped {3}); using the self-test from now on", favorFlip ? "flipped" : "straight", n, voteA, voteB));
                    return;
                }
                // The first decisive try sets the orientation. Each later try must be decisive and
                // agree with it, or the streak drops to zero and the next decisive try starts
                // over.
                if (decisive && (s_orientAgree == 0 || favorFlip == s_flipV))
                {
                    s_flipV = favorFlip;
                    s_orientAgree++;
                }
                else s_orientAgree = 0;
                EasyBakeLog.Info(string.Format("[DepthCull] orientation self-test round {0}, try {1}: {2} ray(s), votes straight {3} / flipped {4} (mean error straight {5:P0}, flipped {6:P0}) -> {7} ({8} in a row)",
                    s_orientRound + 1, s_orientTries, n, voteA, voteB, errA, errB, minErr <= 0.15f ? (favorFlip ? "flipped" : "straight") : "no verdict", s_orientAgree));
                if (s_orientAgree >= 3 && !s_orientOk)
                {
                    s_orientOk = true;
                    EasyBakeLog.Info(string.Format("[DepthCull] occlusion culling ON: the depth pyramid matches the scene ({0} on {1}); near band {2:0} m (E2)", s_flipV ? "v flipped" : "v straight", SystemInfo.graphicsDeviceType, DepthCullNearM != null ? DepthCullNearM.Value : 8f));
                    return;
                }
                // After 12 tries without three agreeing in a row, a new round starts 30 s later.
                // Only the first four rounds are logged at Info level.
                if (s_orientTries >= 12 && !s_orientOk)
                {
                    s_orientRound++; s_orientTries = 0; s_orientAgree = 0;
                    s_orientNext = Time.unscaledTime + 30f;
                    string m = string.Format("[DepthCull] orientation self-test round {0} found no match; trying again in {1:0} s; the test stays off meanwhile", s_orientRound, 30f);
                    if (s_orientRound <= 4) EasyBakeLog.Info(m); else EasyBakeLog.Debug(m);
                }
            });
        }

        // Raw depth to eye distance from the projection's m22 and m23; a
        // depth that is not reversed is first mapped from 0..1 to -1..1.
        private static float EyeFromRaw(float raw, float p22, float p23, bool reversed)
        {
            // For example, with p22 = -1.002 and p23 = -0.2002 and depth not reversed, a raw value
            // of 1 maps to 1, d becomes 0.002, and the result is 100.1.
            float d = -(reversed ? raw : raw * 2f - 1f) - p22;
            // A near-zero divisor returns a huge distance, which Rel turns into a large error.
            if (Mathf.Abs(d) < 1e-7f) return 1e9f;
            return -(p23 / d);
        }
        /// <summary>
        /// Relative error with the divisor floored at 0.5 m: 12 against 10 gives 0.2, and 1 against
        /// 0.2 gives 1.6.
        /// </summary>
        private static float Rel(float a, float b) { return Mathf.Abs(a - b) / Mathf.Max(0.5f, b); }

        // The stats are read back every 5 s (one sampled instance stands for
        // 64); every 30 s the tallies go to the log under Verify or Debug and
        // start over.
        private static void DepthCullCensus()
        {
            float tG = Time.unscaledTime;
            // Only one stats readback is in flight at a time, and a new one starts at most every 5
            // s.
            if (!s_dcReading && tG >= s_dcReadNext && s_stats != null)
            {
                s_dcReadNext = tG + 5f;
                s_dcReading = true;
                AsyncGPUReadback.Request(s_stats, delegate (AsyncGPUReadbackRequest r)
                {
                    s_dcReading = false;
                    if (r.hasError) return;
                    NativeArray<uint> d = r.GetData<uint>(0);
                    // Slot 0 holds the tested count and slot 1 the hidden count, as read; they
                    // feed the low-yield pause before being scaled by 64 for the census.
                    DcYield(d[0], d[1]);
                    w_dcTested += d[0] * 64L;
                    w_dcOccluded += d[1] * 64L;
                    w_dcNear += d[2] * 64L;
                    w_dcInside += d[3] * 64L;
                    // Slot 6 is added as read, not scaled by 64.
                    w_dcListed += d[6];
                    w_dcReads++;
                });
                if (s_vstats != null && DepthCullVerifyOn != null && DepthCullVerifyOn.Value)
                {
                    AsyncGPUReadback.Request(s_vstats, delegate (AsyncGPUReadbackRequest rv)
                    {
                        if (rv.hasError) return;
                        NativeArray<uint> v = rv.GetData<uint>(0);
                        w_dcVerified += v[4];
                        w_dcFalse += v[5];
                        // Slots 8 to 25 are summed across reads. Slot 26 is kept as the largest
                        // value seen, since the log reports it as the longest streak.
                        for (int k = 8; k < 26 && k < v.Length; k++) w_dcFc[k] += v[k];
                        if (v.Length > 26 && v[26] > w_dcFc[26]) w_dcFc[26] = v[26];
                    });
                    s_vstats.SetData(s_vstatsZero);
                }
            }
            // Logs at most every 30 s. On the first call s_dcSayNext is 0, so it only starts the
            // timer and clears the tallies.
            if (tG < s_dcSayNext) return;
            bool verb = DepthCullVerifyOn != null && DepthCullVerifyOn.Value;
            if (s_dcSayNext > 0f && (verb || EasyBakeLog.DebugOn()))
            {
                EasyBakeLog.Say(verb, string.Format("[DepthCull] 30 s: pyramid skipped {0} frame(s) moving, {1} paused (low yield); test on in {2} of {3} frame(s) (guard: moving {4}, turning {5}, stale {6}, orientation {7}, size/fov {8}, teleport {9}); ",
                        new object[] { w_dcSkipMove, w_dcSkipPause, w_dcOn, w_dcFrames, w_dcGuardMove, w_dcGuardTurn, w_dcGuardStale, w_dcGuardOrient, w_dcGuardSize, w_dcGuardTeleport })
                    + string.Format("one frame in every 5 s sampled 1 in 64 instances, x64: tested {0}, hidden {1} ({2:P0}), near band {3}, camera inside {4} over {5} read(s)",
                        new object[] { w_dcTested, w_dcOccluded, w_dcTested > 0L ? w_dcOccluded / (double)w_dcTested : 0.0, w_dcNear, w_dcInside, w_dcReads })
                    + (verb
                        ? string.Format("; VERIFY (nothing hidden): listed {0}, re-tested {1}, FALSE CULLS {2}", w_dcListed, w_dcVerified, w_dcFalse)
                          + string.Format("; false culls by cause: occluder moved {0}, occluder unchanged {1}, box changed {2}; by distance 0-16/16-32/32-64/64-128/>128 m: {3}/{4}/{5}/{6}/{7}",
                              new object[] { w_dcFc[8], w_dcFc[9], w_dcFc[10], w_dcFc[11], w_dcFc[12], w_dcFc[13], w_dcFc[14], w_dcFc[15] })
                          + string.Format("; by box size <4/4-16/16-64/>64 px: {0}/{1}/{2}/{3}; by mip 0-2/3-5/6+: {4}/{5}/{6}",
                              new object[] { w_dcFc[16], w_dcFc[17], w_dcFc[18], w_dcFc[19], w_dcFc[20], w_dcFc[21], w_dcFc[22] })
                          + string.Format("; frames in a row 1/2/3+: {0}/{1}/{2} (longest {3})",
                              new object[] { w_dcFc[23], w_dcFc[24], w_dcFc[25], w_dcFc[26] })
                        : ""));
            }
            // Every tally starts over after each 30 s window, whether or not it was logged.
            s_dcSayNext = tG + 30f;
            w_dcSkipPause = 0;
            w_dcSkipMove = 0;
            w_dcGuardTeleport = 0;
            w_dcGuardSize = 0;
            w_dcGuardOrient = 0;
            w_dcGuardStale = 0;
            w_dcGuardTurn = 0;
            w_dcGuardMove = 0;
            w_dcOn = 0;
            w_dcFrames = 0;
            w_dcListed = 0L;
            w_dcFalse = 0L;
            w_dcVerified = 0L;
            w_dcInside = 0L;
            w_dcNear = 0L;
            w_dcOccluded = 0L;
            w_dcTested = 0L;
            w_dcReads = 0;
            Array.Clear(w_dcFc, 0, w_dcFc.Length);
        }

        // Reads back which batches the culling pass hid, one flag per batch.
        private static void DepthCullOcclRead(int cap)
        {
            // Only one readback is in flight at a time, and nothing is read while the feature is
            // off or the buffer is missing.
            if (s_occl == null || s_occlPending || !DepthCullWanted || !s_dcCapable) return;
            // One uint flag per batch, four bytes each, capped at the buffer's capacity.
            int n = Mathf.Min(cap, s_occlCap);
            s_occlPending = true;
            AsyncGPUReadback.Request(s_occl, n * 4, 0, delegate (AsyncGPUReadbackRequest r)
            {
                s_occlPending = false;
                if (r.hasError) return;
                NativeArray<uint> d = r.GetData<uint>(0);
                // The CPU array only ever grows, so it is never reallocated for a smaller read.
                if (s_occlSeen.Length < d.Length) s_occlSeen = new byte[d.Length];
                for (int i = 0; i < d.Length; i++)
                    s_occlSeen[i] = (byte)(d[i] != 0u ? 1 : 0);
                // Records the frame in which this flag snapshot arrived.
                s_occlSeenFrame = Time.frameCount;
            });
        }

        /// <summary>
        /// Answers from the last completed readback, not from the current frame. An index past the
        /// array or a disabled feature reports not hidden.
        /// </summary>
        private static bool DepthCullHid(int i)
        {
            return DepthCullWanted && i < s_occlSeen.Length && s_occlSeen[i] != 0;
        }

        /// <summary>
        /// Removal errors are swallowed so that the buffer is still released and the state reset.
        /// Clearing s_pyrValid keeps DepthCullBind from binding an old pyramid.
        /// </summary>
        private static void DetachDepthCull()
        {
            if (s_dcCam != null && s_dcCb != null)
            {
                try { s_dcCam.RemoveCommandBuffer(s_dcEvent, s_dcCb); }
                catch { }
            }
            s_dcCb?.Release();
            s_dcCb = null;
            s_dcCam = null;
            s_pyrValid = false;
        }

        /// <summary>
        /// Safe to call repeatedly: the handler is added only once.
        /// </summary>
        internal static void HookDepthCull()
        {
            if (s_dcHooked) return;
            s_dcHooked = true;
            Camera.onPreRender += DepthCullPreCull;
        }

        /// <summary>
        /// Binds the two water-tile settings: the real option and the Verify option that counts
        /// what would be hidden.
        /// </summary>
        internal static void BindWaterOccl(ConfigFile config)
        {
            WaterOcclOn = EbmConfigMove.Bind<bool>(config, "41 - Water Performance", "WaterHideOccludedTiles", false, "Water tiles that are completely hidden behind hills or buildings (from where you stand) are not drawn. They come back the moment they could be seen. Swimming, boats and everything else about the water are unchanged. Off = as before.");
            WaterOcclVerifyOn = EbmConfigMove.Bind<bool>(config, "90 - Debugging", "WaterHideOccludedTilesVerify", false, "Test twin of WaterHideOccludedTiles: nothing is hidden; the log counts the tiles it would hide and how many of those would have popped back within 3 reads (WOULD-POPS should be 0). Off = no test.");
        }

        /// <summary>
        /// Requires Active and a real graphics device, plus either water setting turned on.
        /// </summary>
        private static bool WaterOcclWanted
        {
            get
            {
                return Active && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null
                    && ((WaterOcclOn != null && WaterOcclOn.Value) || (WaterOcclVerifyOn != null && WaterOcclVerifyOn.Value));
            }
        }
    }
}
