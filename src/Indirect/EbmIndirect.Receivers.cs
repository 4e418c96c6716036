/*
 * Records, once per shadow pass, a command buffer that can build a per-cascade receiver map from
 * the camera's resolved depth and then runs the cascade cull kernel over every instance. The cull
 * kernel writes a scratch buffer, which is then copied into the casters-only visible buffer. When
 * the caster receiver cull is wanted and there are at least two cascades, CPU spheres that enclose
 * each cascade slice are grown and drive the map. Verify mode also builds a second map from wider
 * spheres. A census every few seconds reads back twelve counters asynchronously, and CasterRxSay
 * reports them every 30 s. SubmitShadowPlaceholders issues shadow-only indirect draws, and the
 * release methods free every buffer created here.
 */
using HarmonyLib;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        /// <summary>
        /// Clears and re-records the shared s_prepCb on every call. EnsureRxBuffers must run first,
        /// because the tile dispatch sizes and the depth-size vector read s_rxTilesX and
        /// s_rxTilesY.
        /// </summary>
        private static void RecordCascadePrep(Camera cam, Light sun, int shadowPlaneCount)
        {
            var rx = EbmIndirectAssets.Receivers;
            var cull = EbmIndirectAssets.Cull;
            EnsureRxBuffers(cam);
            var cb = s_prepCb;
            cb.Clear();
            // Falls back to a zeroed five-element buffer, so the scatter and cull kernels always
            // have a capture buffer bound.
            var capture = CascadeCaptureBuffer != null ? CascadeCaptureBuffer : CaptureDummy();
            var n = s_cascadeCount;
            // The sphere array sent to the GPU always has four entries, and slots past the cascade
            // count are zeroed. For example, with n = 2, entries 2 and 3 become Vector4.zero.
            for (var k = 0; k < 4; k++)
                s_rxSphereScratch[k] = k < n ? s_cascadeSpheres[k] : Vector4.zero;

            var st = sun.transform;
            Vector4 right = st.right;
            Vector4 up = st.up;
            Vector4 light = st.forward;
            var stableFit = QualitySettings.shadowProjection == ShadowProjection.StableFit;
            // With fewer than two cascades the caster receiver cull stays off, whatever the config
            // says.
            var casterRx = CasterRxWanted && n >= 2;
            var verify = casterRx && CasterRxVerifyOn;
            if (casterRx)
            {
                // Must run before the map is recorded, because s_rxGrown is uploaded as the map's
                // sphere array further down.
                CasterRxSpheres(cam, n);
                w_rxFrames++;
            }

            // Passed every frame. CasterRxSay logs a new state only after it has held for two
            // seconds.
            CasterRxSay(!CasterRxWanted
                ? "off (IndirectCasterReceiverCull and its Verify are off)"
                : n < 2
                    ? "off (one shadow cascade: nothing to choose between)"
                    : verify
                        ? "VERIFY (tested, nothing dropped; each would-be drop re-tested on a x1.5 sphere map)"
                        : CasterRxOnText());

            // The map is built when either the plain receiver cull or the caster receiver cull
            // needs it.
            var mapOn = ReceiverCullWanted || casterRx;
            if (mapOn)
            {
                var proj = GL.GetGPUProjectionMatrix(cam.projectionMatrix, false);
                cb.SetComputeIntParam(rx, IdRxCascades, n);
                cb.SetComputeIntParam(rx, IdRxStableFit, stableFit ? 1 : 0);
                cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxClear, IdRxMap, s_rxMap);
                // Group count is RxCascadeStride times n, divided by 64 and rounded up. This
                // covers only the first n cascade slices of the map.
                cb.DispatchCompute(rx, EbmIndirectAssets.KernelRxClear,
                    Mathf.CeilToInt(RxCascadeStride * n / 64f), 1, 1);
                // Packs the depth size in pixels (x, y) and the tile grid (z, w) into one vector.
                cb.SetComputeVectorParam(rx, IdRxDepthSize,
                    new Vector4(cam.pixelWidth, cam.pixelHeight, s_rxTilesX, s_rxTilesY));
                cb.SetComputeTextureParam(rx, EbmIndirectAssets.KernelRxTiles, IdRxDepth,
                    BuiltinRenderTextureType.ResolvedDepth);
                cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxTiles, IdRxTileBuf, s_rxTiles);
                cb.DispatchCompute(rx, EbmIndirectAssets.KernelRxTiles, s_rxTilesX, s_rxTilesY, 1);
                // GPU-adjusted projection times view, inverted, so the kernels can turn depth
                // samples back into world positions.
                cb.SetComputeMatrixParam(rx, IdRxInvViewProj, (proj * cam.worldToCameraMatrix).inverse);
                cb.SetComputeVectorParam(rx, IdRxRight, right);
                cb.SetComputeVectorParam(rx, IdRxUp, up);
                cb.SetComputeVectorParam(rx, IdRxLight, light);
                // When the caster cull is on, the grown spheres replace the plain cascade spheres
                // for building the map.
                cb.SetComputeVectorArrayParam(rx, IdRxSpheresCpu, casterRx ? s_rxGrown : s_rxSphereScratch);
                cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxScatter, IdRxTileBuf, s_rxTiles);
                cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxScatter, IdRxMap, s_rxMap);
                cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxScatter, IdCascadeCapture, capture);
                // One group per 8x8 tiles. For example, 1920x1080 gives 120x68 tiles and so 15x9
                // groups.
                cb.DispatchCompute(rx, EbmIndirectAssets.KernelRxScatter, Mathf.CeilToInt(s_rxTilesX / 8f),
                    Mathf.CeilToInt(s_rxTilesY / 8f), 1);
                cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxMips, IdRxMap, s_rxMap);
                // One group per cascade.
                cb.DispatchCompute(rx, EbmIndirectAssets.KernelRxMips, n, 1, 1);
                // The wide map is recorded after the primary map and reuses the tile buffer just
                // filled by the tiles kernel.
                if (verify)
                    RecordCasterRxWideMap(cb, rx, n);
                s_prepMaps++;
            }

            var k3 = EbmIndirectAssets.KernelCullCascades;
            cb.SetComputeBufferParam(cull, k3, EbmIndirectAssets.IdInstances, s_instBuf);
            cb.SetComputeBufferParam(cull, k3, EbmIndirectAssets.IdInstBatch, s_instBatchBuf);
            cb.SetComputeBufferParam(cull, k3, EbmIndirectAssets.IdInstLod, s_instLodBuf);
            cb.SetComputeBufferParam(cull, k3, EbmIndirectAssets.IdBatches, s_batchBuf);
            cb.SetComputeBufferParam(cull, k3, EbmIndirectAssets.IdVisible, s_cascScratch);
            cb.SetComputeBufferParam(cull, k3, EbmIndirectAssets.IdArgs, s_argsBuf);
            // When no map is built, a one-uint dummy keeps the binding valid, and IdRxOn below
            // tells the kernel to ignore it.
            cb.SetComputeBufferParam(cull, k3, IdRxMap, mapOn ? s_rxMap : RxMapDummy());
            cb.SetComputeBufferParam(cull, k3, IdCascadeCapture, capture);
            cb.SetComputeVectorArrayParam(cull, EbmIndirectAssets.IdShadowPlanes, s_shadowV);
            cb.SetComputeIntParam(cull, EbmIndirectAssets.IdShadowPlaneCount, shadowPlaneCount);
            cb.SetComputeVectorArrayParam(cull, EbmIndirectAssets.IdCascadeSpheres, s_rxSphereScratch);
            cb.SetComputeIntParam(cull, EbmIndirectAssets.IdCascadeCount, n);
            var camPos = cam.transform.position;
            var tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The w component is lodBias / (2·tan(fov/2)). For example, fov 60° and lodBias 1 give
            // 1 / (2·0.577), about 0.866.
            cb.SetComputeVectorParam(cull, EbmIndirectAssets.IdCam,
                new Vector4(camPos.x, camPos.y, camPos.z, QualitySettings.lodBias / (2f * tanHalf)));
            cb.SetComputeIntParam(cull, EbmIndirectAssets.IdInstanceCount, s_high);
            cb.SetComputeIntParam(cull, EbmIndirectAssets.IdBatchCount, s_batchCap);
            cb.SetComputeIntParam(cull, EbmIndirectAssets.IdVisibleStride, s_cascStride);
            cb.SetComputeIntParam(cull, IdRxOn, mapOn ? 1 : 0);
            cb.SetComputeVectorParam(cull, IdRxRight, right);
            cb.SetComputeVectorParam(cull, IdRxUp, up);
            cb.SetComputeVectorParam(cull, IdRxLight, light);
            var sizeFactor = SizeCutFactor;
            cb.SetComputeFloatParam(cull, IdRxSizeFactor, sizeFactor);
            // Map resolution is looked up only when the size cut is on; otherwise 0 is sent.
            cb.SetComputeFloatParam(cull, IdRxMapRes, sizeFactor > 0f ? CascadeMapSize(sun) : 0f);
            cb.SetComputeFloatParam(cull, IdRxBias, RxBias);
            // Also binds the stats buffer and decides whether this frame takes a census.
            var census = CasterRxBind(cb, cull, k3, mapOn ? s_rxMap : RxMapDummy(), casterRx, verify);
            // One group per 64 instances, spread over x up to 65535 and then over y. For example,
            // 5,000,000 instances give 78,125 groups, dispatched as 65535 x 2.
            var groups = Mathf.CeilToInt(s_high / 64f);
            if (groups > 0)
                cb.DispatchCompute(cull, k3, Mathf.Min(groups, 65535),
                    Mathf.Max(1, Mathf.CeilToInt(groups / 65535f)), 1);
            // A census readback is requested only if the kernel actually ran this frame.
            CasterRxAfterDispatch(cb, census && groups > 0);
            // The kernel writes only the scratch buffer, and this copy is what fills
            // s_cascVisible.
            cb.CopyBuffer(s_cascScratch, s_cascVisible);
            RecordArmedReadback(cb);

            // Logged once per session, guarded by s_prepSaidOn.
            if (!s_prepSaidOn)
            {
                s_prepSaidOn = true;
                EasyBakeLog.Info(
                    "[Indirect] same-frame cascade cull on: the shadow-pass cull writes its own scratch buffer and copies it to the casters-only buffer (the camera buffer is never written mid-frame)");
            }

            s_prepRecords++;
            // Every 30 s of unscaled time, writes one debug summary and resets the three counters
            // it reports.
            if (Time.unscaledTime >= s_prepNextLog)
            {
                s_prepNextLog = Time.unscaledTime + 30f;
                var sizeText = sizeFactor > 0f ? sizeFactor.ToString("0.0") + " texel(s)" : "off";
                var captureText = CascadeCaptureBuffer != null ? "G5" : "none (CPU spheres)";
                var fitText = stableFit ? "on (StableFit)" : "off (CloseFit)";
                EasyBakeLog.Debug(
                    $"[Indirect] cascade prep 30 s: {s_prepRecords} frame(s) culled in the shadow pass, receiver map built {s_prepMaps} time(s) ({s_rxTilesX}x{s_rxTilesY} tiles), {s_prepOther} other-camera pass(es) left empty, size cut {sizeText}, capture {captureText}, receiver earlier-sphere rule {fitText}");
                s_prepRecords = 0;
                s_prepMaps = 0;
                s_prepOther = 0;
            }
        }

        /// <summary>
        /// The map is allocated once, sized for four cascades of RxCascadeStride uints. The tile
        /// buffer holds one 8-byte entry per 16x16-pixel tile and is reallocated whenever the tile
        /// grid changes size. For example, 1920x1080 gives 120x68 = 8160 tiles.
        /// </summary>
        private static void EnsureRxBuffers(Camera cam)
        {
            if (s_rxMap == null)
                s_rxMap = new GraphicsBuffer(GraphicsBuffer.Target.Structured, RxCascadeStride * 4, 4);
            var tilesX = Mathf.Max(1, Mathf.CeilToInt(cam.pixelWidth / 16f));
            var tilesY = Mathf.Max(1, Mathf.CeilToInt(cam.pixelHeight / 16f));
            if (s_rxTiles == null || tilesX != s_rxTilesX || tilesY != s_rxTilesY)
            {
                if (s_rxTiles != null)
                    s_rxTiles.Release();
                s_rxTiles = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tilesX * tilesY, 8);
                s_rxTilesX = tilesX;
                s_rxTilesY = tilesY;
            }
        }

        /// <summary>
        /// Lazily created single uint set to zero, bound where the real map is absent.
        /// </summary>
        internal static GraphicsBuffer RxMapDummy()
        {
            if (s_rxMapDummy == null)
            {
                s_rxMapDummy = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 4);
                s_rxMapDummy.SetData(new uint[1]);
            }

            return s_rxMapDummy;
        }

        /// <summary>
        /// Lazily created buffer of five zero Vector4s with a 16-byte stride, matching the stride
        /// the capture binding is given here.
        /// </summary>
        internal static GraphicsBuffer CaptureDummy()
        {
            if (s_captureDummy == null)
            {
                s_captureDummy = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 5, 16);
                s_captureDummy.SetData(new Vector4[5]);
            }

            return s_captureDummy;
        }

        /// <summary>
        /// False when the config entry is missing.
        /// </summary>
        private static bool PlaceholderCached => BelriNiaPlugin.IndirectPlaceholderCachedBounds != null &&
                                                 BelriNiaPlugin.IndirectPlaceholderCachedBounds.Value;

        /// <summary>
        /// The argument buffer is zeroed once, so each indirect draw submits zero indices. The
        /// draws carry only the mesh, material, layer, bounds and ShadowsOnly settings. Returns
        /// early when placeholders or cascades are off, or when there is no camera.
        /// </summary>
        internal static void SubmitShadowPlaceholders(Camera cam)
        {
            if (!PlaceholdersWanted || !CascadesOn || cam == null)
                return;
            if (s_placeholderArgs == null)
            {
                // 20 bytes is one IndirectDrawIndexedArgs of five uints.
                s_placeholderArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, 20);
                s_placeholderArgs.SetData(new GraphicsBuffer.IndirectDrawIndexedArgs[1]);
            }

            var nb = s_batches.Count;
            Batch any = null;
            var union = default(Bounds);
            var hasBounds = false;
            // The cached path rescans batches at most every 0.5 s. It also rescans when the batch
            // count or epoch changes, or when the cached batch lost its mesh or material.
            if (PlaceholderCached)
            {
                float t = Time.unscaledTime;
                if (t >= s_phNext || nb != s_phNb || s_phEpoch != s_phEpochSeen || !s_phHas || s_phAny == null ||
                    !HasMesh(s_phAny) || !HasMaterial(s_phAny))
                {
                    s_phNext = t + 0.5f;
                    s_phNb = nb;
                    s_phEpochSeen = s_phEpoch;
                    s_phAny = null;
                    s_phHas = false;
                    s_phRebuilds++;
                    for (var bi = 0; bi < nb; bi++)
                    {
                        var b = s_batches[bi];
                        // Skips empty batches, batches that cast no shadows, and batches without a
                        // mesh or material. Unlike the uncached path, this scan does not check
                        // VisRow.
                        if (b.Count <= 0 || b.Shadows == ShadowCastingMode.Off || !HasMesh(b) || !HasMaterial(b))
                            continue;
                        if (s_phAny == null)
                            s_phAny = b;
                        if (!s_phHas)
                        {
                            s_phUnion = b.World;
                            s_phHas = true;
                        }
                        else
                        {
                            s_phUnion.Encapsulate(b.World);
                        }
                    }
                }

                any = s_phAny;
                union = s_phUnion;
                hasBounds = s_phHas;
            }
            else
            {
                for (var bi = 0; bi < nb; bi++)
                {
                    var b = s_batches[bi];
                    if (b.Count <= 0 || b.Shadows == ShadowCastingMode.Off || !VisRow(1, bi) || !HasMesh(b) ||
                        !HasMaterial(b))
                        continue;
                    if (any == null)
                        any = b;
                    if (!hasBounds)
                    {
                        union = b.World;
                        hasBounds = true;
                    }
                    else
                    {
                        union.Encapsulate(b.World);
                    }
                }
            }

            // No eligible batch means nothing is drawn.
            if (any == null) return;
            // Clips the union to the shadowed region. If the two boxes do not overlap on any axis,
            // no placeholder is drawn.
            if (s_cascadeCount > 0 && ShadowedRegion(out var na))
            {
                var mn = Vector3.Max(union.min, na.min);
                var mx = Vector3.Min(union.max, na.max);
                if (mn.x > mx.x || mn.y > mx.y || mn.z > mx.z)

                    return;
                union.SetMinMax(mn, mx);
            }

            // The first eligible batch supplies the material, mesh, layer and shadow property
            // block for every draw below.
            var p = new RenderParams(any.Material)
            {
                motionVectorMode = MotionVectorGenerationMode.Camera,
                worldBounds = union,
                layer = any.Layer,
                shadowCastingMode = ShadowCastingMode.ShadowsOnly,
                receiveShadows = false,
                camera = cam,
                matProps = any.ShadowProps,
            };
            Graphics.RenderMeshIndirect(ref p, any.Mesh, s_placeholderArgs, 1);
            // Adds one draw per local light, with a cube around the light. Its side is 2r + 0.5,
            // where r is the shadow near plane clamped to at least 0.01; a near plane of 0.2 gives
            // a side of 0.9.
            for (var i = 0; i < s_localCount; i++)
            {
                var l = s_local[i];
                if (l == null) continue;
                var r = Mathf.Max(0.01f, l.shadowNearPlane);
                p.worldBounds = new Bounds(l.transform.position, Vector3.one * (r * 2f + 0.5f));
                Graphics.RenderMeshIndirect(ref p, any.Mesh, s_placeholderArgs, 1);
            }
        }

        // The shadowed region: every cascade's sphere, swept back along the light by the shadow distance.
        // False when there is no directional light or no cascade sphere.
        private static bool ShadowedRegion(out Bounds region)
        {
            region = default;
            var dl = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (dl == null)
                return false;
            // Points away from the light, with a length of at least 1 even when the shadow
            // distance is zero.
            var dir = -dl.transform.forward * Mathf.Max(1f, QualitySettings.shadowDistance);
            var any = false;
            for (var k = 0; k < s_cascadeCount && k < 4; k++)
            {
                Vector4 sp = s_cascadeSpheres[k];
                // Cascades with a zero or negative radius add nothing.
                if (sp.w <= 0f) continue;
                var c = new Vector3(sp.x, sp.y, sp.z);
                // An axis-aligned cube of side 2r bounds the sphere. Adding the same cube shifted
                // along the sweep covers the sphere's whole path.
                var b = new Bounds(c, Vector3.one * (2f * sp.w));
                b.Encapsulate(new Bounds(c + dir, Vector3.one * (2f * sp.w)));
                if (!any)
                {
                    region = b;
                    any = true;
                }
                else
                {
                    region.Encapsulate(b);
                }
            }

            return any;
        }

        /// <summary>
        /// Detaches the cascade prep before releasing the buffers its command buffer binds. Tile
        /// counts are reset so the next EnsureRxBuffers starts from an empty grid.
        /// </summary>
        private static void ReleaseReceivers()
        {
            DetachCascadePrep();
            if (s_rxMap != null)
            {
                s_rxMap.Release();
                s_rxMap = null;
            }

            if (s_rxTiles != null)
            {
                s_rxTiles.Release();
                s_rxTiles = null;
                s_rxTilesX = s_rxTilesY = 0;
            }

            if (s_rxMapDummy != null)
            {
                s_rxMapDummy.Release();
                s_rxMapDummy = null;
            }

            if (s_captureDummy != null)
            {
                s_captureDummy.Release();
                s_captureDummy = null;
            }

            if (s_placeholderArgs != null)
            {
                s_placeholderArgs.Release();
                s_placeholderArgs = null;
            }

            ReleaseCasterRx();
        }

        // ===================== Caster receiver cull on a cascade =====================

        internal static bool CasterRxKeyOn => BelriNiaPlugin.IndirectCasterReceiverCull != null &&
                                              BelriNiaPlugin.IndirectCasterReceiverCull.Value;

        /// <summary>
        /// Verify alone is enough to enable the caster cull, since CasterRxWanted ORs both keys.
        /// </summary>
        internal static bool CasterRxVerifyOn => BelriNiaPlugin.IndirectCasterReceiverCullVerify != null &&
                                                 BelriNiaPlugin.IndirectCasterReceiverCullVerify.Value;

        private static bool CasterRxWanted => CasterRxKeyOn || CasterRxVerifyOn;

        /// <summary>
        /// Margins are clamped to at least zero. They default to 2 m and 10% when the config
        /// entries are missing.
        /// </summary>
        private static float CasterRxMarginM => BelriNiaPlugin.IndirectCasterReceiverCullMarginM != null
            ? Mathf.Max(0f, BelriNiaPlugin.IndirectCasterReceiverCullMarginM.Value)
            : 2f;

        private static float CasterRxMarginPct => BelriNiaPlugin.IndirectCasterReceiverCullMarginPct != null
            ? Mathf.Max(0f, BelriNiaPlugin.IndirectCasterReceiverCullMarginPct.Value)
            : 10f;

        /// <summary>
        /// For each live cascade, builds a sphere around the camera-frustum slice from its near to
        /// far distance, encloses it with the cascade sphere, then adds the metre and percent
        /// margins. Here a = tan²(fov/2)·(1 + aspect²), so a frustum corner at depth z lies z·√a
        /// off the axis. lZ is the point on the axis equally far from the near and far corners,
        /// capped at the far distance. For example, fov 60°, aspect 1, near 0 and far 30 give a ≈
        /// 0.667, lZ = 25 and rCam = 25.
        /// </summary>
        private static void CasterRxSpheres(Camera cam, int n)
        {
            var tf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var a = tf * tf * (1f + cam.aspect * cam.aspect);
            var tr = cam.transform;
            var camPos = tr.position;
            var fwd = tr.forward;
            var marginM = CasterRxMarginM;
            var marginPct = CasterRxMarginPct * 0.01f;
            for (var k = 0; k < 4; k++)
            {
                // Unused cascades, zero-radius cascades and empty slices get zero spheres in both
                // the grown and wide arrays.
                if (k >= n || s_cascadeSpheres[k].w <= 0f || s_cascadeFar[k] <= s_cascadeNear[k])
                {
                    s_rxGrown[k] = Vector4.zero;
                    s_rxWide[k] = Vector4.zero;
                    continue;
                }

                var dn = s_cascadeNear[k];
                var df = s_cascadeFar[k];
                var lZ = Mathf.Min((df + dn) * (1f + a) * 0.5f, df);
                var rCam = Mathf.Sqrt(Mathf.Max((df - lZ) * (df - lZ) + df * df * a,
                    (lZ - dn) * (lZ - dn) + dn * dn * a));
                var enclosed = EncloseSpheres(s_cascadeSpheres[k], camPos + fwd * lZ, rCam);
                // For example, an enclosed radius of 25 with a 2 m and 10% margin gives 25 + 2 +
                // 2.5 = 29.5. The wide sphere is this radius times RxWideFactor.
                var g = enclosed.w + marginM + marginPct * enclosed.w;
                s_rxGrown[k] = new Vector4(enclosed.x, enclosed.y, enclosed.z, g);
                s_rxWide[k] = new Vector4(enclosed.x, enclosed.y, enclosed.z, g * RxWideFactor);
            }
        }

        /// <summary>
        /// Returns the smallest sphere holding both spheres. If one already contains the other,
        /// that one is returned, so d = 0 always exits early and the division never sees zero. For
        /// example, a radius 10 at the origin and a radius 5 at (30,0,0) give radius 22.5 centred
        /// at x = 12.5.
        /// </summary>
        private static Vector4 EncloseSpheres(Vector4 a, Vector3 cb, float rb)
        {
            var ca = new Vector3(a.x, a.y, a.z);
            var d = (cb - ca).magnitude;
            if (d + rb <= a.w) return a;
            if (d + a.w <= rb) return new Vector4(cb.x, cb.y, cb.z, rb);
            var r = (d + a.w + rb) * 0.5f;
            var c = ca + (cb - ca) * ((r - a.w) / d);
            return new Vector4(c.x, c.y, c.z, r);
        }

        /// <summary>
        /// Repeats clear, scatter and mips on a separate lazily created buffer, using the wide
        /// spheres. It relies on the tile buffer and the depth, matrix and axis parameters already
        /// recorded earlier on the same command buffer.
        /// </summary>
        private static void RecordCasterRxWideMap(CommandBuffer cb, ComputeShader rx, int n)
        {
            if (s_rxMapWide == null)
                s_rxMapWide = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                    RxCascadeStride * 4, 4);
            cb.SetComputeVectorArrayParam(rx, IdRxSpheresCpu, s_rxWide);
            cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxClear, IdRxMap, s_rxMapWide);
            cb.DispatchCompute(rx, EbmIndirectAssets.KernelRxClear,
                Mathf.CeilToInt(RxCascadeStride * n / 64f), 1, 1);
            cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxScatter, IdRxMap, s_rxMapWide);
            cb.DispatchCompute(rx, EbmIndirectAssets.KernelRxScatter, Mathf.CeilToInt(s_rxTilesX / 8f),
                Mathf.CeilToInt(s_rxTilesY / 8f), 1);
            cb.SetComputeBufferParam(rx, EbmIndirectAssets.KernelRxMips, IdRxMap, s_rxMapWide);
            cb.DispatchCompute(rx, EbmIndirectAssets.KernelRxMips, n, 1, 1);
        }

        private static bool CasterRxBind(CommandBuffer cb, ComputeShader cull, int k3, GraphicsBuffer map,
            bool on, bool verify)
        {
            // Twelve uints: per-cascade tested counts, then dropped counts, then wide-map counts,
            // as OnRxStats reads them.
            if (s_rxStats == null) s_rxStats = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 12, 4);
            // A pending census whose readback is more than 5 s overdue is given up, so censuses
            // cannot stall forever.
            if (s_rxCensusPending && Time.unscaledTime > s_rxCensusNext + 5f)
                s_rxCensusPending = false;
            var census = on && !s_rxCensusPending && Time.unscaledTime >= s_rxCensusNext;
            // The wide-map slot gets the wide buffer only in verify mode once it exists; otherwise
            // the primary map is bound twice.
            cb.SetComputeBufferParam(cull, k3, IdRxMapWide, verify && s_rxMapWide != null ? s_rxMapWide : map);
            cb.SetComputeBufferParam(cull, k3, IdRxStats, s_rxStats);
            cb.SetComputeVectorArrayParam(cull, IdRxSpheresGrown, s_rxGrown);
            cb.SetComputeVectorArrayParam(cull, IdRxSpheresWide, s_rxWide);
            // x means the caster cull is on, y means verify is on, and z means this frame takes a
            // census.
            cb.SetComputeVectorParam(cull, IdRxOpts, new Vector4(on ? 1 : 0, (on && verify) ? 1 : 0, census ? 1 : 0, 0));
            if (census)
                cb.SetBufferData(s_rxStats, s_rxStatsZero);
            return census;
        }

        /// <summary>
        /// The readback is recorded after the cull dispatch, so it sees this frame's counts. The
        /// next census is allowed 5 s later. The callback delegate is stored once and reused.
        /// </summary>
        private static void CasterRxAfterDispatch(CommandBuffer cb, bool census)
        {
            if (!census) return;
            s_rxCensusPending = true;
            s_rxCensusNext = Time.unscaledTime + 5f;
            if (s_onRxStats == null)
                s_onRxStats = OnRxStats;
            cb.RequestAsyncReadback(s_rxStats, s_onRxStats);
        }

        /// <summary>
        /// Clears the pending flag even on error. Each counter is multiplied by 64 before it is
        /// added to the 30-second totals, and data shorter than twelve entries is ignored.
        /// </summary>
        private static void OnRxStats(AsyncGPUReadbackRequest r)
        {
            s_rxCensusPending = false;
            if (r.hasError) return;
            var data = r.GetData<uint>();
            if (data.Length < 12) return;
            for (var k = 0; k < 4; k++)
            {
                w_rxTested[k] += data[k] * 64L;
                w_rxDropped[k] += data[4 + k] * 64L;
                w_rxWide[k] += data[8 + k] * 64L;
            }

            w_rxReads++;
        }

        private static string CasterRxOnText()
        {
            var marginM = CasterRxMarginM;
            var marginPct = CasterRxMarginPct;
            // Rebuilds the string only when a margin value changes, so an unchanged state compares
            // equal in CasterRxSay.
            if (s_rxOnText == null || marginM != s_rxOnM || marginPct != s_rxOnPct)
            {
                s_rxOnM = marginM;
                s_rxOnPct = marginPct;
                s_rxOnText = $"on (EBM's own cascade spheres: both slice spheres enclosed + {marginM:0.#} m + {marginPct:0.#}%)";
            }

            return s_rxOnText;
        }

        private static void CasterRxSay(string state)
        {
            var now = Time.unscaledTime;
            // Any new state restarts the two-second hold timer.
            if (state != s_rxPending)
            {
                s_rxPending = state;
                s_rxPendingSince = now;
            }

            if (state != s_rxState && now - s_rxPendingSince >= 2f)
            {
                s_rxState = state;
                EasyBakeLog.Info($"[Indirect] caster receiver cull: {state}");
            }

            // The summary runs on a 30-second timer. On the first call s_rxSayNext is 0, so only
            // the timer is armed and the counters are reset.
            if (now < s_rxSayNext) return;
            if (s_rxSayNext > 0f && w_rxReads > 0)
            {
                // The summary is printed only in verify mode or when debug logging is on.
                if (CasterRxVerifyOn || EasyBakeLog.DebugOn())
                {
                    var sb = new StringBuilder(200);
                    sb.Append(
                        $"[Indirect] caster receiver cull 30 s: on in {w_rxFrames} prep frame(s); {w_rxReads} census frame(s), 1 in 64 x64:");
                    var v = CasterRxVerifyOn;
                    for (var k = 0; k < 4; k++)
                    {
                        // Cascades with no tested instances are left out of the line.
                        if (w_rxTested[k] == 0) continue;
                        sb.Append(
                            $" c{k + 1} tested {w_rxTested[k]}, {(v ? "would drop" : "dropped")} {w_rxDropped[k]} ({(double)w_rxDropped[k] / w_rxTested[k]:P0})");
                        if (v) sb.Append($", WIDE MAP KEEPS {w_rxWide[k]}");
                        sb.Append(';');
                    }

                    if (v) sb.Append(" VERIFY: nothing dropped");
                    EasyBakeLog.Say(v, sb.ToString());
                }
            }

            // Totals are reset each period whether or not anything was printed.
            s_rxSayNext = now + 30f;
            w_rxReads = 0;
            w_rxFrames = 0;
            for (var k = 0; k < 4; k++)
            {
                w_rxTested[k] = 0;
                w_rxDropped[k] = 0;
                w_rxWide[k] = 0;
            }
        }

        private static void ReleaseCasterRx()
        {
            if (s_rxMapWide != null)
            {
                s_rxMapWide.Release();
                s_rxMapWide = null;
            }

            if (s_rxStats != null)
            {
                s_rxStats.Release();
                s_rxStats = null;
            }

            // Clearing the flag lets the first census after a rebuild start without waiting out
            // the 5 s timeout.
            s_rxCensusPending = false;
        }

        private static void HookViews()
        {
            // The flag stops the handler from being added to Camera.onPreCull more than once.
            if (s_viewsHooked) return;
            s_viewsHooked = true;
            Camera.onPreCull += OtherCameraPreCull;
        }
    }
}
