using System;
using System.Collections.Generic;
using Unity.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        // ---------- the water-occlusion path ----------

        // one tile's entry in the box-test buffer
        private static void WaterOcclRecord(CommandBuffer cb, Matrix4x4 vp, Camera cam)
        {
            if (!WaterOcclWanted || !s_orientOk || s_woOrder.Count == 0) return;
            // -2 means not looked up yet, -1 means looked up and absent; either way the lookup
            // runs once.
            if (s_kBoxes == -2)
                s_kBoxes = s_hiz != null && s_hiz.HasKernel("HiZTestBoxes") ? s_hiz.FindKernel("HiZTestBoxes") : -1;
            if (s_kBoxes < 0)
            {
                if (!s_woNoKernelSaid)
                {
                    s_woNoKernelSaid = true;
                    EasyBakeLog.Info("[WaterOccl] off: EBM's bundle has no HiZTestBoxes kernel (an older bundle)");
                }
                return;
            }

            WoRead rd = null;
            // A slot keeps its tiles until its answer lands; with every slot in flight this frame
            // records nothing.
            for (int i = 0; i < s_woReads.Length; i++)
                if (!s_woReads[i].Busy) { rd = s_woReads[i]; break; }
            if (rd == null) return;

            int n = 0;
            // At most 256 tiles a read, the size of s_woOut (256 uints); tiles past that in the
            // list are not tested this round.
            for (int i = 0; i < s_woOrder.Count && n < 256; i++)
            {
                WoTile t = s_woOrder[i];
                if (t.Renderer == null || WaterHideBuried.IsHidden(t.Volume)) continue;
                // Box k takes two entries, its centre at 2k and its extents at 2k+1, so a full 256
                // needs 512 entries in s_woBoxes.
                s_woBoxData[n * 2] = t.Slab.center;
                s_woBoxData[n * 2 + 1] = t.Slab.extents;
                rd.Tiles[n++] = t;
            }
            if (n == 0) return;

            if (s_woBoxes == null)
                s_woBoxes = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MaxNamedInstances, 16);
            if (s_woOut == null)
                s_woOut = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 256, 4);
            cb.SetBufferData(s_woBoxes, s_woBoxData, 0, 0, n * 2);
            cb.SetComputeTextureParam(s_hiz, s_kBoxes, IdHiZ, s_pyramid);
            cb.SetComputeMatrixParam(s_hiz, IdHiZVP, vp);
            cb.SetComputeVectorParam(s_hiz, IdHiZSize, new Vector4(s_pyrW, s_pyrH, s_pyrLevels, 1f));
            cb.SetComputeVectorParam(s_hiz, IdHiZOpts, new Vector4(s_flipV ? 1f : 0f, DepthBias, 0f, 0f));
            Vector3 eye = cam.transform.position;
            cb.SetComputeVectorParam(s_hiz, IdHiZCam, new Vector4(eye.x, eye.y, eye.z, DepthCullNearM != null ? DepthCullNearM.Value : 8f));
            cb.SetComputeBufferParam(s_hiz, s_kBoxes, IdHiZBoxes, s_woBoxes);
            cb.SetComputeBufferParam(s_hiz, s_kBoxes, IdHiZBoxOut, s_woOut);
            cb.SetComputeIntParam(s_hiz, IdHiZBoxCount, n);
            // One group per 64 boxes, rounded up: 65 boxes give 2 groups.
            cb.DispatchCompute(s_hiz, s_kBoxes, (n + 63) / 64, 1, 1);

            // The pose is stored now, at record time, so WaterOcclApply can measure how far the
            // camera moved before the answer came back.
            rd.Count = n;
            rd.Frame = Time.frameCount;
            rd.Pos = eye;
            rd.Rot = cam.transform.rotation;
            rd.Busy = true;
            WoRead slot = rd;
            // n * 4 bytes is one uint answer per box, in the order of rd.Tiles.
            cb.RequestAsyncReadback(s_woOut, n * 4, 0, r => WaterOcclApply(slot, r));
        }

        // The answers landed: hide a tile after enough occluded reads in a row, but only if the
        // camera has not moved or turned too far since the tiles were tested; show it again when
        // the answer goes away.
        private static void WaterOcclApply(WoRead slot, AsyncGPUReadbackRequest r)
        {
            // Freed first, even on an error or with the feature off, or the slot would stay busy
            // and WaterOcclRecord would run out of slots.
            slot.Busy = false;
            if (r.hasError || !WaterOcclWanted) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            bool on = WaterOcclOn != null && WaterOcclOn.Value;
            bool verify = WaterOcclVerifyOn != null && WaterOcclVerifyOn.Value;
            bool hiding = on && !verify;
            // Back a frame later must still mean the same look, or a tile that went in front of
            // terrain can be folded by an answer that was true for the old one.
            bool poseOk = (cam.transform.position - slot.Pos).sqrMagnitude <= 4f
                && Quaternion.Angle(cam.transform.rotation, slot.Rot) <= 3f;
            var a = r.GetData<uint>(0);
            s_woLastRead = Time.frameCount;
            w_woReads++;
            for (int i = 0; i < slot.Count && i < a.Length; i++)
            {
                WoTile t = slot.Tiles[i];
                slot.Tiles[i] = null; // drop the tile each round: a stale entry must never ride along
                if (t == null || t.Renderer == null) continue;
                // A hit read while the pose guard fails counts as not hidden, so the streak
                // restarts and a tile needs three straight hits at a steady pose.
                bool hiddenNow = a[i] != 0 && poseOk;
                if (hiddenNow) t.Occluded++; else t.Occluded = 0;
                // the verify's score: flips on its own, asks the tile if the real pass would have hidden it
                if (t.WouldHide)
                {
                    t.WouldHideReads++;
                    if (!hiddenNow)
                    {
                        // Only a would-hide that ended within its first three reads counts as a
                        // pop; one that held longer ends without being counted.
                        if (t.WouldHideReads <= 3) w_woWouldPops++; // counted once per episode, not per frame
                        t.WouldHide = false;
                        t.WouldHideReads = 0;
                    }
                }
                else if (t.Occluded >= 3)
                {
                    t.WouldHide = true; t.WouldHideReads = 0; w_woWouldHides++;
                }
                if (hiding && t.Occluded >= 3 && !t.Hidden)
                {
                    // Keep whatever forceRenderingOff held before, so WoShow puts back that state
                    // rather than forcing the tile on.
                    t.PriorForceOff = t.Renderer.forceRenderingOff;
                    t.Renderer.forceRenderingOff = true;
                    t.Hidden = true;
                    w_woHides++;
                }
                else if (t.Hidden && (!hiddenNow || !hiding)) { WoShow(t); if (!poseOk) w_woGuardShows++; }
            }
        }

        private static void WoShow(WoTile t)
        {
            if (t.Hidden && t.Renderer != null) t.Renderer.forceRenderingOff = t.PriorForceOff;
            t.Hidden = false;
            w_woShows++;
        }

        // Main thread, every pass: the flag moving away, the tile list against the vanilla water
        // list, the stale-read guard, the census flush.
        internal static void WaterOcclTick()
        {
            if (!WaterOcclWanted) // the flag moved away: put anything back, forget the list
            {
                // The cleanup runs once, on the turn from on to off; WoSay logs only on a change
                // of state.
                if (s_woWas)
                {
                    for (int i = 0; i < s_woOrder.Count; i++)
                        if (s_woOrder[i].Hidden) WoShow(s_woOrder[i]);
                    s_woOrder.Clear(); s_woTiles.Clear();
                }
                s_woWas = false;
                WoSay(SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                    ? "off (no graphics: dedicated server)"
                    : "off (WaterHideOccludedTiles and its Verify are off)");
                return;
            }
            s_woWas = true;
            bool verify = WaterOcclVerifyOn != null && WaterOcclVerifyOn.Value;
            WoSay(!s_orientOk
                ? "waiting for the depth pyramid's orientation self-test (E2)"
                : verify
                    ? "VERIFY (nothing hidden; would-hides and would-pops counted)"
                    : "on (water tiles behind hills / buildings are not drawn)");
            float now = Time.unscaledTime;
            // Unscaled time, so the scan keeps its half-second rate at any timescale.
            if (now >= s_woNextScan)
            {
                s_woNextScan = now + 0.5f;
                WoScan(now);
            }
            // A dead pyramid pipeline must never leave a tile folded.
            if (Time.frameCount - s_woLastRead > 6)
            {
                // No answer for more than 6 frames: streaks are zeroed as well, so hiding starts
                // from scratch once reads resume.
                for (int i = 0; i < s_woOrder.Count; i++)
                {
                    WoTile t = s_woOrder[i];
                    t.Occluded = 0;
                    if (t.Hidden) { WoShow(t); w_woStaleShows++; }
                }
            }
            if (now >= s_woNextCensus) WoCensus(verify);
        }

        private static void WoScan(float now)
        {
            List<WaterVolume> live = WaterVolume.Instances;
            // Tiles not stamped with this value during the scan are treated as gone.
            int stamp = ++s_woStamp;
            if (live != null)
                for (int i = 0; i < live.Count; i++)
                {
                    WaterVolume v = live[i];
                    if (v == null) continue;
                    if (!s_woTiles.TryGetValue(v, out WoTile t))
                    {
                        if (!WaterHideBuried.IsZoneTile(v)) { s_woTiles[v] = null; continue; } // remember the no, do not re-ask every scan
                        t = new WoTile { Volume = v, Renderer = v.m_waterSurface };
                        s_woTiles[v] = t;
                        s_woOrder.Add(t);
                    }
                    if (t == null) continue;
                    t.Seen = stamp;
                    // The slab is taken again every scan, so it follows a volume that moves.
                    if (t.Renderer != null)
                        t.Slab = WaterTightBounds.SlabWorld(v, t.Renderer);
                }
            // Keys are collected first and removed afterwards, since the dictionary cannot change
            // while it is enumerated.
            s_woGone.Clear();
            foreach (var kv in s_woTiles)
                if (kv.Key == null || (kv.Value != null && (kv.Value.Renderer == null || kv.Value.Seen != stamp)))
                    s_woGone.Add(kv.Key);
            for (int i = 0; i < s_woGone.Count; i++)
            {
                if (s_woTiles.TryGetValue(s_woGone[i], out WoTile gone) && gone != null)
                {
                    // Shown before it leaves the list, so a dropped tile is never left switched
                    // off.
                    if (gone.Hidden) WoShow(gone);
                    s_woOrder.Remove(gone);
                }
                s_woTiles.Remove(s_woGone[i]);
            }
        }

        private static void WoSay(string state)
        {
            if (state == s_woState) return;
            s_woState = state;
            EasyBakeLog.Info("[WaterOccl] " + state);
        }

        private static void WoCensus(bool verify)
        {
            // The next census is due 30 s from now.
            s_woNextCensus = Time.unscaledTime + 30f;
            // The numbers cost a pass over the list: work them out only when something will be
            // said. The counters reset every window regardless.
            if (verify || EasyBakeLog.DebugOn())
            {
                int hidden = 0, would = 0;
                for (int i = 0; i < s_woOrder.Count; i++)
                {
                    if (s_woOrder[i].Hidden) hidden++;
                    if (s_woOrder[i].WouldHide) would++;
                }
                EasyBakeLog.Say(verify, $"[WaterOccl] 30 s: {s_woOrder.Count} zone water tile(s), {hidden} hidden now, {would} would-hidden now; " +
                               $"reads {w_woReads}; hides {w_woHides}, shows {w_woShows} (pose guard {w_woGuardShows}, stale {w_woStaleShows})"
                    + (verify ? $"; VERIFY: would-hides {w_woWouldHides}, WOULD-POPS {w_woWouldPops}" : ""));
            }
            w_woWouldPops = w_woWouldHides = w_woShows = w_woHides = w_woReads = 0;
            w_woGuardShows = w_woStaleShows = 0;
        }

        // ---------- E13: the registration check ----------

        // The grab's uv put against the true world depth under the pixel: rays into the scene are
        // projected into the pyramid's mip 0, their eye depth compared with the stored depth there
        // and at the eight neighbours, and the result said in the log.
        private static void RegCheck(Camera cam, Matrix4x4 vp, Matrix4x4 gpuProj)
        {
            if (DepthCullVerifyOn == null || !DepthCullVerifyOn.Value || !s_orientOk
                || s_regPending || s_levels.Length == 0) return;
            Transform tf = cam.transform;
            // most of the points belong to the camera not moving: only then
            bool stillRegime = (tf.position - s_regLastPos).sqrMagnitude < 0.01f
                && Quaternion.Angle(tf.rotation, s_regLastRot) < 0.5f;
            s_regLastPos = tf.position;
            s_regLastRot = tf.rotation;
            // The last pose is stored on every call, so "still" means no movement between two
            // calls in a row, within 0.1 m and 0.5 degrees.
            if (!stillRegime || Time.unscaledTime < s_regNext) return;
            s_regNext = Time.unscaledTime + 30f;
            if (s_regMask == -1)
                s_regMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "terrain", "vehicle");
            int n = 0;
            // A 4 by 4 grid of rays, up to 16; rows run from 0.20 to 0.80 of the viewport height.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4 && n < 16; x++)
                {
                    float sx = 0.12f + RxBias * x;
                    float sy = 0.20f + 0.20f * y;
                    if (!Physics.Raycast(cam.ViewportPointToRay(new Vector3(sx, sy, 0f)),
                        out RaycastHit h, 300f, s_regMask, QueryTriggerInteraction.Ignore)) continue;
                    Vector4 q = vp * new Vector4(h.point.x, h.point.y, h.point.z, 1f);
                    // Points at or behind the camera plane have no usable projection.
                    if (q.w <= 0.01f) continue;
                    // Clip space to uv: x/w runs from -1 to 1, so 0 lands at 0.5.
                    float u = q.x / q.w * 0.5f + 0.5f;
                    float v = q.y / q.w * 0.5f + 0.5f;
                    if (s_flipV) v = 1f - v;
                    s_regSamples[n++] = new RegSample
                    {
                        U = u, V = v, Eye = Vector3.Dot(h.point - tf.position, tf.forward)
                    };
                }
            // With fewer than 4 hits nothing is read back, and the next try is 30 s away because
            // s_regNext has already moved.
            if (n < 4) return;
            // Only one readback at a time; the callback clears this first, even on error.
            s_regPending = true;
            RenderTexture rt = s_levels[0];
            int w = rt.width, hgt = rt.height;
            // The projection terms are taken now, so the callback converts depth with the matrix
            // of the frame that was read.
            float p22 = gpuProj.m22, p23 = gpuProj.m23;
            bool rev = SystemInfo.usesReversedZBuffer;
            // The callback works on its own copy of the samples.
            var samples = (RegSample[])s_regSamples.Clone();
            int count = n;
            int camW = cam.pixelWidth, camH = cam.pixelHeight;
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RFloat, req =>
            {
                s_regPending = false;
                if (req.hasError) return;
                var a = req.GetData<float>(0);
                int near = 0, far = 0, nearMiss = 0, farMiss = 0;
                float nearErr = 0f, farErr = 0f, nearAbs = 0f, farAbs = 0f;
                var bestCount = new int[9];
                for (int k = 0; k < count; k++)
                {
                    RegSample s = samples[k];
                    // Clamped so that U of exactly 1.0 reads column w - 1 and not one past the
                    // row.
                    int u = Mathf.Clamp((int)(s.U * w), 0, w - 1);
                    int v = Mathf.Clamp((int)(s.V * hgt), 0, hgt - 1);
                    float truth = EyeFromRaw(a[v * w + u], p22, p23, rev);
                    // The error is relative with a floor of 0.5 m: eye 0.2 m and truth 0.5 m give
                    // 0.3 / 0.5 = 60%.
                    float err = Mathf.Abs(truth - s.Eye) / Mathf.Max(0.5f, s.Eye);
                    // does any of the eight neighbours explain the truth clearly better than the centre
                    int best = 4;
                    float bestErr = err;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0) continue;
                            int uu = Mathf.Clamp(u + dx, 0, w - 1), vv = Mathf.Clamp(v + dy, 0, hgt - 1);
                            float e = Mathf.Abs(EyeFromRaw(a[vv * w + uu], p22, p23, rev) - s.Eye)
                                / Mathf.Max(0.5f, s.Eye);
                            // A neighbour must beat the best so far by RegBeat to count.
                            if (e + RegBeat < bestErr) { bestErr = e; best = (dy + 1) * 3 + (dx + 1); }
                        }
                    bool isFar = s.Eye > 64f;
                    if (isFar)
                    {
                        // Each error is capped at 9.99 (999%) so one wild ray cannot swamp the
                        // mean.
                        far++; farErr += Mathf.Min(err, 9.99f); farAbs += Mathf.Abs(truth - s.Eye);
                        if (best != 4) farMiss++;
                    }
                    else
                    {
                        near++; nearErr += Mathf.Min(err, 9.99f); nearAbs += Mathf.Abs(truth - s.Eye);
                        if (best != 4) nearMiss++;
                    }
                    bestCount[best]++;
                }
                EasyBakeLog.Say(true, $"[DepthCull] registration ({w}x{hgt} mip 0 for a {camW}x{camH} camera, v {(s_flipV ? "flipped" : "straight")}): " +
                    $"near <= 64 m {near} ray(s), centre error {(near > 0 ? nearErr / near : 0f):P0} ({(near > 0 ? nearAbs / near : 0f):0.0} m), a neighbour better in {nearMiss}; " +
                    $"far > 64 m {far} ray(s), centre error {(far > 0 ? farErr / far : 0f):P0} ({(far > 0 ? farAbs / far : 0f):0.0} m), a neighbour better in {farMiss}; " +
                    $"best offset counts (dy,dx from -1,-1 to +1,+1): {string.Join(" ", bestCount)}");
            });
        }

        // ---------- the vegetation prepass (E20) ----------

        // The no-clip colour pass: the same card shader with the alpha cut removed. Looked up
        // once; the bundle may be an older one that does not carry the variant.
        private static bool NoClipOn
        {
            get
            {
                return BelriNiaPlugin.IndirectVegetationPrepassNoClip != null
                    && BelriNiaPlugin.IndirectVegetationPrepassNoClip.Value;
            }
        }

        private static Shader NoClipShader()
        {
            if (!s_noClipLooked)
            {
                s_noClipLooked = true;
                s_noClip = EbmIndirectAssets.BundleShader("EBM/VegetationIndirectNoClip");
                // One Say per session.
                EasyBakeLog.InfoFirst("Indirect vegetation prepass",
                    s_noClip != null
                        ? "[Indirect] vegetation prepass: no-clip colour pass available (IndirectVegetationPrepassNoClip)"
                        : "[Indirect] vegetation prepass: the bundle has no EBM/VegetationIndirectNoClip (an older bundle); the colour pass keeps the alpha cut");
            }
            return s_noClip;
        }

        // The flag, not the bundle's presence, switches the card prepass on.
        private static bool VegPrepassOn
        {
            get
            {
                return BelriNiaPlugin.IndirectVegetationPrepass != null
                    && BelriNiaPlugin.IndirectVegetationPrepass.Value;
            }
        }

        // A batch of a library prop may be prepassed when its shader is the card shader (not one of
        // the EBM/VegetationIndirectGe* variants, whose names differ), the shader still writes
        // depth through the ZWrite property, the cut is real, and the submesh is small (at most
        // the configured triangle count). Cached on the batch (the guards do not change while a
        // batch lives).
        private static bool IsPrepassCard(Batch b)
        {
            // Below 0 means not yet tested; the result, including a throw, is stored as 1 or 0 and
            // never tested again for this batch.
            if (b.PrepassCard < 0)
            {
                bool ok = false;
                try
                {
                    Material m = b.Material;
                    Mesh mesh = b.Mesh;
                    int maxTris = BelriNiaPlugin.IndirectVegetationPrepassMaxTris != null
                        ? BelriNiaPlugin.IndirectVegetationPrepassMaxTris.Value : 64;
                    // Triangles are indices / 3: 192 indices are 64 triangles, which still passes
                    // at the default cap of 64.
                    ok = m != null && mesh != null && m.shader != null
                        && m.shader.name == "EBM/VegetationIndirect"
                        && m.HasProperty(IdEbmZWrite) && m.HasProperty("_Cutoff")
                        && m.GetFloat("_Cutoff") > 0f
                        && b.SubMesh >= 0 && b.SubMesh < mesh.subMeshCount
                        && mesh.GetIndexCount(b.SubMesh) / 3 <= maxTris;
                }
                catch
                {
                    ok = false;
                }
                b.PrepassCard = (sbyte)(ok ? 1 : 0);
            }
            return b.PrepassCard == 1;
        }

        // A colour switch marks every material copy dirty; each is re-copied on its next use.
        private static void CamCopiesDirty(int a, int b)
        {
            for (int i = 0; i < s_camCopyList.Count; i++) s_camCopyList[i].Dirty = true;
        }

        // The material that draws a prepassed batch: a copy of its library material with ZWrite off,
        // made per library material, not one per mesh. Kept up with the library material on a
        // colour switch, and with the source's own settings once a second in case a property
        // moves without a colour change (that costs one CopyPropertiesFromMaterial).
        private static Material PrepassCameraMaterial(Batch b)
        {
            if (!s_camCopyHooked)
            {
                s_camCopyHooked = true;
                VedrLink.OnVisualsChanged(CamCopiesDirty);
            }
            Material src = b.Material;
            if (!s_camCopies.TryGetValue(src, out CamCopy c))
            {
                c = new CamCopy
                {
                    Mat = new Material(src) { name = src.name + " (EBM prepassed)" },
                    Dirty = false, CopiedAt = Time.unscaledTime
                };
                s_camCopies[src] = c;
                s_camCopyList.Add(c);
                // The prepass has already written this batch's depth, so the colour copy must not
                // write it again.
                c.Mat.SetFloat(IdEbmZWrite, 0f);
                // Born with the opposite of the flag, so the swap below always runs once.
                c.NoClip = !NoClipOn;
            }
            else if (c.Dirty || Time.unscaledTime - c.CopiedAt > 1f)
            {
                // The copy brings back the source's ZWrite and ZTest, so ZWrite is set again here
                // and NoClip is reset to force the swap below to re-apply ZTest.
                c.Mat.CopyPropertiesFromMaterial(src);
                c.Mat.SetFloat(IdEbmZWrite, 0f);
                c.Dirty = false;
                c.CopiedAt = Time.unscaledTime;
                c.NoClip = !NoClipOn;
            }
            b.PrepassMat = c.Mat;
            // The colour pass would re-run the alpha test the prepass already applied. The swap
            // goes both ways per use, so toggling the flag restores the source's shader. With the
            // no-clip shader the copy tests Equal against the prepass depth instead.
            bool noClip = NoClipOn && NoClipShader() != null;
            if (c.NoClip != noClip)
            {
                c.NoClip = noClip;
                Shader sh = noClip ? NoClipShader() : src.shader;
                if (c.Mat.shader != sh) c.Mat.shader = sh;
                // With Equal only fragments that match the prepass depth exactly pass, which
                // stands in for the removed alpha cut.
                c.Mat.SetFloat(IdEbmZTest, noClip ? (float)CompareFunction.Equal : (float)CompareFunction.LessEqual);
            }
            return c.Mat;
        }

        // New frame: drop the last one's marks.
        private static void VegPrepassFrameStart()
        {
            if (s_vegCb != null) s_vegCb.Clear();
        }

        // Hot-flip off / teardown mid-session: the Camera keeps its buffer until ours is removed.
        private static void VegPrepassRelease()
        {
            if (s_vegCam != null && s_vegCb != null)
                try { s_vegCam.RemoveCommandBuffer(CameraEvent.BeforeGBuffer, s_vegCb); } catch { }
            s_vegCam = null;
            if (s_vegCb != null) s_vegCb.Clear();
        }

        // Main thread, on the drawing camera: a camera change or the flag turning off releases the
        // old camera's buffer; otherwise the buffer is cleared, attached if needed and started.
        private static void VegPrepassBegin(Camera cam)
        {
            bool want = VegPrepassOn && cam != null;
            // The buffer leaves the old camera before it goes on a new one, so it is never
            // attached to two cameras.
            if (s_vegCam != null && (s_vegCam != cam || !want))
            {
                s_vegCam.RemoveCommandBuffer(CameraEvent.BeforeGBuffer, s_vegCb);
                s_vegCam = null;
            }
            if (!want) return;
            if (s_vegCb == null) s_vegCb = new CommandBuffer { name = "EBM vegetation depth prepass" };
            // Cleared every frame, or the marks would pile up across frames.
            s_vegCb.Clear();
            if (s_vegCam == null)
            {
                cam.AddCommandBuffer(CameraEvent.BeforeGBuffer, s_vegCb);
                s_vegCam = cam;
            }
            // No shadow bias: the caster pass draws the camera's depth here.
            s_vegCb.SetGlobalVector(IdLightShadowBias, Vector4.zero);
            s_vegCb.SetGlobalFloat(IdVegPrepass, 1f);
            s_vegDraws = 0;
        }

        // One instanced draw's caster mark; returns the material that draws this batch's colour
        // pass on its own instance buffer, or null (not a card, over the instance cap, or the
        // material has no ShadowCaster pass).
        private static Material VegPrepassFor(Batch b, int i)
        {
            if (s_vegCam == null || !IsPrepassCard(b)) return null;
            ConfigEntry<int> cap = BelriNiaPlugin.IndirectVegetationPrepassMaxInstances;
            if (cap != null && cap.Value > 0 && b.Count > cap.Value) return null;
            if (b.CasterPass == -2) b.CasterPass = b.Material.FindPass("ShadowCaster");
            if (b.CasterPass < 0) return null;
            // Each draw's indirect arguments are 5 uints (20 bytes), so draw 3 reads from byte 60
            // of s_argsBuf.
            s_vegCb.DrawMeshInstancedIndirect(b.Mesh, b.SubMesh, b.Material, b.CasterPass, s_argsBuf, i * 5 * 4, b.CameraProps);
            s_vegDraws++;
            return PrepassCameraMaterial(b);
        }

        // End of the prepass marks: stop the global the next CB line would carry into other
        // renders, and keep the prepass census for the flush.
        private static void VegPrepassEnd()
        {
            if (s_vegCam == null) return;
            // Reset here so renders after the prepass do not see the prepass flag still set.
            s_vegCb.SetGlobalFloat(IdVegPrepass, 0f);
            w_vegDraws += s_vegDraws;
            w_vegFrames++;
            // The first call pins the window start; 30 s later it is logged and re-pinned.
            float now = Time.unscaledTime;
            // A value of 0 or less means no window yet: this call only starts it.
            if (s_vegSayNext <= 0f) { s_vegSayNext = now + 30f; return; }
            if (now >= s_vegSayNext)
            {
                s_vegSayNext = now + 30f;
                string say = VegPrepassCensus();
                if (say != null) EasyBakeLog.InfoFirst("Indirect vegetation prepass 30 s", say);
            }
        }

        // 30 s vegetation prepass piece (Info): card batch draws a frame, null when nothing was
        // prepassed in the window. The counters reset every window.
        internal static string VegPrepassCensus()
        {
            string s = w_vegFrames > 0
                ? $"[Indirect] vegetation prepass: {(double)w_vegDraws / w_vegFrames:0.0} card batch draw(s) a frame over {w_vegFrames} frame(s)"
                : null;
            w_vegDraws = 0;
            w_vegFrames = 0;
            return s;
        }

        // ---------- the same-frame cascade cull ----------

        private static bool SameFrameWanted
        {
            get
            {
                // A missing entry means on for SameFrameWanted and PlaceholdersWanted, but off for
                // ReceiverCullWanted.
                return BelriNiaPlugin.IndirectShadowSameFrame == null
                    || BelriNiaPlugin.IndirectShadowSameFrame.Value;
            }
        }

        private static bool ReceiverCullWanted
        {
            get
            {
                return BelriNiaPlugin.IndirectShadowReceiverCull != null
                    && BelriNiaPlugin.IndirectShadowReceiverCull.Value;
            }
        }

        private static bool PlaceholdersWanted
        {
            get
            {
                return BelriNiaPlugin.IndirectShadowPlaceholders == null
                    || BelriNiaPlugin.IndirectShadowPlaceholders.Value;
            }
        }

        private static float SizeCutFactor
        {
            get
            {
                // A negative setting counts as 0.
                return BelriNiaPlugin.IndirectShadowSizeCut == null
                    ? 0f : Mathf.Max(0f, BelriNiaPlugin.IndirectShadowSizeCut.Value);
            }
        }

        internal static void AttachCascadePrep(Light sun)
        {
            if (sun == null) return;
            if (s_prepCb == null)
                s_prepCb = new CommandBuffer { name = "EBM cascade prep (receivers, cascade cull)" };
            if (s_prepLight == sun) return;
            // A buffer already on another sun comes off first, so it is only ever on one light.
            DetachCascadePrep();
            sun.AddCommandBuffer(LightEvent.BeforeShadowMapPass, s_prepCb,
                ShadowMapPass.DirectionalCascade0);
            s_prepLight = sun;
            // Who runs the sun's shadow: the main camera plus nested renders (reflections,
            // portals, which must keep their own shadow state), or anyone else.
            if (!s_preCullHooked)
            {
                s_preCullHooked = true;
                Camera.onPreCull += PrepOnPreCull;
                Camera.onPostRender += PrepOnPostRender;
            }
        }

        internal static void DetachCascadePrep()
        {
            if (s_prepLight != null && s_prepCb != null)
                s_prepLight.RemoveCommandBuffer(LightEvent.BeforeShadowMapPass, s_prepCb);
            s_prepLight = null;
            if (s_prepCb != null) s_prepCb.Clear();
        }

        // Main thread, before this frame's rendering: decides WHERE the prep marks go. Returns 0
        // when the separate BeforeShadowMapPass stage is in use (the prep's own cull is issued
        // from it, so the cascades are fresh per frame), 1 for the 1.2.208 schedule. Flag flips
        // and missing kernels are mirrored at this time on purpose, so a re-feed never finds a
        // half-hot-flipped stage.
        internal static int PlanCascadePrep(Light sun, int shadowPlanes)
        {
            bool hot = !s_prepFaulted && SameFrameWanted && CascadesOn
                && EbmIndirectAssets.Receivers != null
                && EbmIndirectAssets.KernelCullCascades >= 0
                && s_cascVisible != null;
            if (hot != s_cascSeparate)
            {
                s_cascSeparate = hot;
                // A change of stage makes the receiver buffers bind again and the cascades
                // rebuild.
                s_bindEpoch++; // receiver buffers rebind to the matching cull state
                s_cascadesDirty = true;
            }
            bool active = hot && sun != null && s_prepLight == sun;
            if (!active && SameFrameWanted && CascadesOn && EbmIndirectAssets.Receivers == null
                && !s_rxSaidOld)
            {
                s_rxSaidOld = true;
                EasyBakeLog.Info(
                    "[Indirect] same-frame cascade cull: this bundle has no EbmShadowReceivers v5 / EbmCullCascades kernels; cascades culled the 1.2.208 way");
            }
            if (!active && CasterRxWanted)
                CasterRxSay("off (the same-frame cascade cull is not running here: "
                    + "IndirectShadowSameFrame / IndirectCascadeShadows off, no sun shadow, "
                    + "or a bundle without its kernels)");
            // The plan holds for this frame only; PrepOnPreCull checks the frame number before
            // recording.
            s_prepThisFrame = active;
            s_prepFrame = Time.frameCount;
            s_prepShadowPlanes = shadowPlanes;
            s_mainRendering = false;
            // The return follows the flags and kernels, not whether this sun has the buffer
            // attached.
            return hot ? 0 : 1;
        }

        private static void PrepOnPostRender(Camera cam)
        {
            // The main render has ended; cameras that pre-cull after this are no longer nested.
            if (cam == s_drawCamera) s_mainRendering = false;
        }

        // Any camera's pre-cull. The main camera records this frame's cascade prep into the stage
        // when PlanCascadePrep made it active; every other camera leaves it as it is while nested
        // in the main render and clears it otherwise, so it never culls against main's matrices.
        private static void PrepOnPreCull(Camera cam)
        {
            // Other cameras are collected by name and logged once, after the grace, noting whether
            // they ran nested inside the main render.
            if (s_prepCb == null) return; // no prep buffer yet: nothing to record or clear
            if (cam != s_drawCamera)
            {
                s_prepOther++;
                if (!s_saidOthers)
                {
                    if (s_otherNames.Count < 16)
                        s_otherNames.Add(cam.name + (s_mainRendering ? " (nested in main)" : ""));
                    if (s_prepOther >= LocalGraceFrames)
                    {
                        s_saidOthers = true;
                        EasyBakeLog.Info("[Indirect] other cameras run the sun's shadow buffers (nested ones "
                            + "keep main's cascade prep, the rest get it empty): "
                            + string.Join(", ", s_otherNames));
                    }
                }
                // Outside the main render the buffer is emptied, so this camera's shadow pass
                // never culls with main's matrices.
                if (!s_mainRendering) s_prepCb.Clear();
                return;
            }
            // A plan from another frame, or one that found the stage off, leaves the buffer empty.
            if (!s_prepThisFrame || s_prepFrame != Time.frameCount)
            {
                s_prepCb.Clear();
                return;
            }
            // Set before recording, so a camera that pre-culls inside the main render is marked as
            // nested and keeps this prep.
            s_mainRendering = true;
            Light sun = s_prepLight;
            if (sun == null) { s_prepCb.Clear(); return; }
            // A throw here must never leave the stage carrying a faulted recording: fall back to
            // the 1.2.208 schedule for the session.
            try { RecordCascadePrep(cam, sun, s_prepShadowPlanes); }
            catch (Exception e)
            {
                s_prepCb.Clear();
                s_prepThisFrame = false;
                s_prepFaulted = true;
                EasyBakeLog.Error("[Indirect] cascade prep threw (" + e.Message
                    + "); same-frame cascade cull OFF for this session "
                    + "(cascades culled in Update, the 1.2.208 way)");
            }
        }
    }
}
