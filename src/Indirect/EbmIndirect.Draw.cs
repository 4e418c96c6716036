/*
 * Runs the per-frame GPU-driven indirect rendering of baked batches. Upload copies the instance
 * slots marked in a dirty bitset and min/max range into three parallel GPU buffers. Cull fills
 * frustum and shadow planes, clears and fills the indirect args buffer with compute kernels, and
 * writes CPU per-batch verdicts into s_vis. Draw reads those s_vis rows and issues
 * RenderMeshIndirect calls whose args indices point into the buffer Cull fills. Describe reports
 * and resets the counters these steps gather, and Shutdown/ReleaseAll tear everything down so the
 * next world starts from an empty, dirty state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace BelriNia.EasyBake.Indirect
{
	internal static partial class EbmIndirect
	{
		/// <summary>
		/// Sends dirty slots to the GPU. Each ulong in s_dirtyBits covers 64 slots, so slot
		/// &gt;&gt; 6 is its word. An empty range has min above max; the reset at the end sets min
		/// = int.MaxValue and max = -1, which makes the next call return at once.
		/// </summary>
		private static void Upload()
		{
			if (s_dirtyMax < s_dirtyMin)
			{
				return;
			}
			int firstWord = s_dirtyMin >> 6;
			int lastWord = Mathf.Min(s_dirtyMax >> 6, s_dirtyBits.Length - 1);
			// With sparse upload off, or a full upload forced, the whole range from min to max
			// goes up as one run, clean slots in between included.
			if (!SparseOn || s_fullUpload)
			{
				int start = s_dirtyMin;
				int count = s_dirtyMax - s_dirtyMin + 1;
				UploadRun(start, count);
			}
			else
			{
				// The sparse path walks the set bits in slot order and joins them into runs. A gap
				// of up to 256 slots stays inside the current run and its clean slots are uploaded
				// too. A larger gap closes the run. Example: dirty slots 10, 12 and 400 give run
				// 10..12 (n=3), because 400-12 = 388 > 256, and then run 400 (n=1) after the loop.
				int runStart = -1;
				int runEnd = -1;
				for (int i = firstWord; i <= lastWord; i++)
				{
					ulong bits = s_dirtyBits[i];
					if (bits == 0L)
					{
						continue;
					}
					for (int j = 0; j < 64; j++)
					{
						if (((long)bits & (1L << j)) != 0L)
						{
							int slot = (i << 6) + j;
							// Bits past the end of s_inst are ignored. Every higher bit in this
							// word lies even further out, so the word scan stops here.
							if (slot >= s_inst.Length)
							{
								break;
							}
							if (runStart < 0)
							{
								runStart = (runEnd = slot);
							}
							else
							{
								if (slot - runEnd > 256)
								{
									UploadRun(runStart, runEnd - runStart + 1);
									runStart = slot;
								}
								runEnd = slot;
							}
						}
					}
				}
				if (runStart >= 0)
				{
					UploadRun(runStart, runEnd - runStart + 1);
				}
			}
			// Clears only the words the range touched. The Min against the array length and the
			// Max(0, …) keep the clear count inside the array and never negative.
			Array.Clear(s_dirtyBits, firstWord, Mathf.Max(0, Mathf.Min(s_dirtyBits.Length, (s_dirtyMax >> 6) + 1) - firstWord));
			s_dirtyMin = int.MaxValue;
			s_dirtyMax = -1;
			AddsWaiting = 0;
			RemovesWaiting = 0;
			s_fullUpload = false;
		}

		/// <summary>
		/// The source and destination offsets are both start, so CPU slot i always lands in GPU
		/// element i, and the three buffers stay index-aligned. s_upBytes counts n * 116 for the
		/// statistics in Describe.
		/// </summary>
		private static void UploadRun(int start, int n)
		{
			if (n <= 0)
			{
				return;
			}
			s_instBuf.SetData(s_inst, start, start, n);
			s_instBatchBuf.SetData(s_instBatch, start, start, n);
			s_instLodBuf.SetData(s_instLod, start, start, n);
			s_upSlots += n;
			s_upRuns++;
			s_upBytes += n * 116L;
		}

		/// <summary>
		/// Culls for one camera. s_cam gets the Unity frustum planes, and s_camV repacks each as
		/// (normal, distance) for the compute shader.
		/// </summary>
		private static void Cull(Camera cam)
		{
			CascadeEmptyTick();
			CameraEmptyTick();
			ComputeShader cs = EbmIndirectAssets.Cull;
			int count = s_batches.Count;
			GeometryUtility.CalculateFrustumPlanes(cam, s_cam);
			for (int i = 0; i < 6; i++)
			{
				s_camV[i] = new Vector4(s_cam[i].normal.x, s_cam[i].normal.y, s_cam[i].normal.z, s_cam[i].distance);
			}
			int shadowPlaneCount = ShadowPlanes(cam);
			s_shadowPlaneCount = shadowPlaneCount;
			// Derives the projected-size factor from the vertical FOV. Example: FOV 60° gives tan
			// 30° ≈ 0.577 and sizeScale ≈ 0.866. The min-screen setting is a percent, so 5 becomes
			// 0.05; it is 0 when the config entry is missing.
			float halfTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
			float sizeScale = 1f / (2f * halfTan);
			float minScreen = ((BelriNiaPlugin.IndirectMinScreenPercent != null) ? (BelriNiaPlugin.IndirectMinScreenPercent.Value * 0.01f) : 0f);
			// The args buffer holds s_batchCap entries per view. The clear kernel covers all of
			// them in groups of 64; for example cap*Views = 130 gives 3 groups.
			cs.SetInt(EbmIndirectAssets.IdDrawCount, s_batchCap * Views);
			cs.SetInt(EbmIndirectAssets.IdDrawStart, 0);
			cs.SetInt(EbmIndirectAssets.IdViewMode, 0);
			int kernel = EbmIndirectAssets.CullKernel;
			GraphicsBuffer rxMap = RxMapDummy();
			GraphicsBuffer cc = ((CascadeCaptureBuffer != null) ? CascadeCaptureBuffer : CaptureDummy());
			// The bind cache skips every SetBuffer call, including the clear kernel's args bind,
			// when the kernel and every buffer reference match the last bound set. Bindings
			// persist on the ComputeShader. With the cache off, s_cbCs is set to null, so the next
			// comparison always fails.
			bool boundAlready = CullBindCacheOn && s_cbCs == cs && s_cbKernel == kernel && s_cbForeign == s_cullForeign && s_cbInst == s_instBuf && s_cbInstBatch == s_instBatchBuf && s_cbInstLod == s_instLodBuf && s_cbBatches == s_batchBuf && s_cbVisible == s_visibleBuf && s_cbArgs == s_argsBuf && s_cbRx == rxMap && s_cbCapture == cc;
			if (!boundAlready)
			{
				cs.SetBuffer(EbmIndirectAssets.KernelClear, EbmIndirectAssets.IdArgs, s_argsBuf);
			}
			cs.Dispatch(EbmIndirectAssets.KernelClear, Mathf.CeilToInt(s_batchCap * Views / 64f), 1, 1);
			int cullKernel = EbmIndirectAssets.CullKernel;
			if (!boundAlready)
			{
				cs.SetBuffer(cullKernel, EbmIndirectAssets.IdInstances, s_instBuf);
				cs.SetBuffer(cullKernel, EbmIndirectAssets.IdInstBatch, s_instBatchBuf);
				cs.SetBuffer(cullKernel, EbmIndirectAssets.IdInstLod, s_instLodBuf);
				cs.SetBuffer(cullKernel, EbmIndirectAssets.IdBatches, s_batchBuf);
				cs.SetBuffer(cullKernel, EbmIndirectAssets.IdVisible, s_visibleBuf);
				cs.SetBuffer(cullKernel, EbmIndirectAssets.IdArgs, s_argsBuf);
				cs.SetBuffer(cullKernel, IdRxMap, rxMap);
				cs.SetBuffer(cullKernel, IdCascadeCapture, cc);
				s_cbBound++;
				if (CullBindCacheOn)
				{
					s_cbCs = cs;
					s_cbKernel = cullKernel;
					s_cbForeign = s_cullForeign;
					s_cbInst = s_instBuf;
					s_cbInstBatch = s_instBatchBuf;
					s_cbInstLod = s_instLodBuf;
					s_cbBatches = s_batchBuf;
					s_cbVisible = s_visibleBuf;
					s_cbArgs = s_argsBuf;
					s_cbRx = rxMap;
					s_cbCapture = cc;
				}
				else
				{
					s_cbCs = null;
				}
			}
			else
			{
				s_cbSkipped++;
			}
			// Plane arrays, counts and camera values change per frame and are set on every call,
			// whatever the bind cache decided.
			cs.SetVectorArray(EbmIndirectAssets.IdCamPlanes, s_camV);
			cs.SetVectorArray(EbmIndirectAssets.IdShadowPlanes, s_shadowV);
			cs.SetInt(EbmIndirectAssets.IdShadowPlaneCount, shadowPlaneCount);
			SetCascadeUniforms(cs, cam);
			int cascadeInMain = PlanCascadePrep((EnvMan.instance != null) ? EnvMan.instance.m_dirLight : null, shadowPlaneCount);
			cs.SetInt(IdCascadeInMain, cascadeInMain);
			cs.SetInt(IdRxOn, 0);
			Vector3 position = cam.transform.position;
			cs.SetVector(EbmIndirectAssets.IdCam, new Vector4(position.x, position.y, position.z, sizeScale * QualitySettings.lodBias));
			cs.SetFloat(EbmIndirectAssets.IdSizeScale, sizeScale);
			cs.SetFloat(EbmIndirectAssets.IdMinScreen, minScreen);
			cs.SetFloat(IdCasterLodBias, CoarseCastersBias());
			cs.SetInt(EbmIndirectAssets.IdInstanceCount, s_high);
			cs.SetInt(EbmIndirectAssets.IdBatchCount, s_batchCap);
			cs.SetInt(EbmIndirectAssets.IdVisibleStride, s_visibleStride);
			// s_cellPlanes holds 12 planes: six camera planes, then six shadow planes. Unused
			// shadow slots have a zero normal and distance 1, so every point lies on their
			// positive side.
			for (int j = 0; j < 6; j++)
			{
				s_cellPlanes[j] = s_cam[j];
				s_cellPlanes[6 + j] = new Plane(new Vector3(s_shadowV[j].x, s_shadowV[j].y, s_shadowV[j].z), s_shadowV[j].w);
			}
			// s_vis holds one row per view, each row batchRows wide. Draw reads the camera verdict
			// at [index] and the shadow verdict at [s_visWidth + index]. The array only grows,
			// rounded up to a power of two.
			int batchRows = Mathf.Max(count, s_cells.BatchCount);
			if (s_vis.Length < Views * batchRows)
			{
				s_vis = new bool[Mathf.NextPowerOfTwo(Views * batchRows)];
			}
			// Fused path. When CellReuseValid accepts the stored inputs, the previous verdicts are
			// kept. In per-cell mode, only cells marked dirty since the stored cull are re-judged
			// and merged in.
			s_cellsFused = FusedCellsOn;
			if (s_cellsFused)
			{
				long t = PhT();
				s_cullCamPos = position;
				s_cullLodScale = sizeScale * QualitySettings.lodBias;
				GatherLocalLights();
				int faceCount = PrepareFaces();
				bool perCell = CellReusePerCellOn;
				if (perCell && !s_crPerCellSaid)
				{
					s_crPerCellSaid = true;
					EasyBakeLog.Info("[Indirect] per-cell reuse on: added objects re-judge only their own cell");
				}
				s_cells.TrackDirty = perCell;
				bool mergeDirty = perCell && s_crPerCellStored && s_crVersion != s_cells.Version && s_cells.DirtyMergeable;
				bool reuse = CellReuseOn && CellReuseValid(cam, faceCount, minScreen, mergeDirty);
				// The verdict counts as unchanged only when it was reused and no dirty cells had
				// to be merged.
				s_cellVerdictSame = reuse && (!mergeDirty || !(s_cells.DirtyCount > 0));
				if (reuse)
				{
					s_cellReused++;
					if (perCell || FaceRowsOnReuseOn)
					{
						if (faceCount > 0)
						{
							s_faceWidth = s_crWidth;
						}
					}
					if (mergeDirty)
					{
						int dirtyCount = s_cells.DirtyCount;
						if (dirtyCount > 0)
						{
							CascadeVerdictChanged();
							CameraVerdictChanged();
							// Merged cells are judged against the stored planes, cascade spheres,
							// light and position from the last full cull, so they match the reused
							// verdicts of the other cells.
							s_cells.CullFused(s_crPerCellPlanes, 2, minScreen, cam.projectionMatrix[1, 1], s_vis, s_crCasc, s_cascadeCount, s_crPerCellLight, 2, s_localSpheres, s_localCount, 7, 4f, s_facePlanes, faceCount, s_faceVis, s_crPos, s_cullLodScale, mergeDirty: true);
							s_crPerCellMerges++;
							s_crPerCellMergedCells += dirtyCount;
						}
						else
						{
							// The version changed but no cell is dirty, so bumping s_emptyStamp is
							// enough. That bump also makes ScanInputsSame fail.
							s_crPerCellRemoveOnly++;
							s_emptyStamp++;
						}
						s_cells.DirtyReset();
						s_crVersion = s_cells.Version;
					}
					PhAcc(5, t);
				}
				else
				{
					if (perCell)
					{
						s_crPerCellFull++;
						s_crPerCellWhy[s_crPerCellWhyNow]++;
					}
					CascadeVerdictChanged();
					CameraVerdictChanged();
					if (CellReuseOn)
					{
						// Pushes each of the 12 planes out by 3 units, so objects up to 3 units
						// outside still pass. This gives the stored verdict slack while reuse
						// holds it.
						for (int k = 0; k < 12; k++)
						{
							s_cellPlanes[k].distance += 3f;
						}
					}
					s_cells.CullFused(s_cellPlanes, 2, minScreen, cam.projectionMatrix[1, 1], s_vis, s_cascadeSpheres, s_cascadeCount, s_cascadeLight, 2, s_localSpheres, s_localCount, 7, 4f, s_facePlanes, faceCount, s_faceVis, position, s_cullLodScale, mergeDirty: false);
					s_visWidth = s_cells.BatchCount;
					if (faceCount > 0)
					{
						s_faceWidth = s_cells.BatchCount;
					}
					CellReuseStore(cam, faceCount, minScreen);
					s_crPerCellStored = perCell;
					if (perCell)
					{
						// Stores the widened planes and light for later per-cell merges, then
						// clears the dirty marks those planes now cover.
						Array.Copy(s_cellPlanes, s_crPerCellPlanes, 12);
						s_crPerCellLight = s_cascadeLight;
						s_cells.DirtyReset();
					}
					PhAcc(5, t);
				}
			}
			else
			{
				// Unfused path. It runs view culling, then cascade sphere culling, and always
				// re-judges everything.
				long t = PhT();
				s_cells.TrackDirty = false;
				s_cells.CullViews(s_cellPlanes, 2, position, sizeScale * QualitySettings.lodBias, minScreen, s_vis, cam.projectionMatrix[1, 1]);
				PhAcc(5, t);
				s_visWidth = s_cells.BatchCount;
				s_cullCamPos = position;
				s_cullLodScale = sizeScale * QualitySettings.lodBias;
				t = PhT();
				if (s_cascadeCount > 0)
				{
					s_cells.CullSpheres(s_cascadeSpheres, s_cascadeCount, s_cascadeLight, 4f, s_vis, 2, position, s_cullLodScale);
				}
				PhAcc(6, t);
			}
			// One thread group per 64 instances. X is capped at 65535 and the rest spill into Y.
			// Example: s_high = 5,000,000 gives 78,125 groups, so the dispatch is (65535, 2, 1).
			int groups = Mathf.CeilToInt(s_high / 64f);
			DepthCullBind(cs, cullKernel, cam);
			bool onePass = PrepareOnePass(cs);
			cs.Dispatch(cullKernel, Mathf.Min(groups, 65535), Mathf.Max(1, Mathf.CeilToInt(groups / 65535f)), 1);
			DepthCullAfterDispatch();
			// Local light culling runs as a second pass only when PrepareOnePass did not fold it
			// into the dispatch above.
			if (!onePass)
			{
				CullLocal(cs, cullKernel, groups);
			}
		}

		/// <summary>
		/// Builds the shadow-caster planes. A camera plane is kept when its normal does not point
		/// along the light direction (dot ≤ 0). The far plane is replaced by one at shadowDistance
		/// facing back toward the camera. Bit i of s_shadowPlaneMask marks plane i as kept. It
		/// returns 0 when the sun casts no shadows, and 6 (all padding) when no plane was kept.
		/// </summary>
		private static int ShadowPlanes(Camera cam)
		{
			EnvMan instance = EnvMan.instance;
			Light light = ((instance != null) ? instance.m_dirLight : null);
			float shadowDistance = (float)QualitySettings.shadowDistance;
			if (light == null || !light.isActiveAndEnabled || light.shadows == LightShadows.None || shadowDistance <= 0f)
			{
				return 0;
			}
			Vector3 lightDir = light.transform.forward;
			int planeCount = 0;
			s_shadowPlaneMask = 0;
			for (int i = 0; i < 6; i++)
			{
				Plane plane = s_cam[i];
				if (i == 5)
				{
					plane = new Plane(-cam.transform.forward, cam.transform.position + cam.transform.forward * shadowDistance);
				}
				if (!(Vector3.Dot(plane.normal, lightDir) > 0f))
				{
					s_shadowPlaneMask |= 1 << i;
					s_shadowV[planeCount++] = new Vector4(plane.normal.x, plane.normal.y, plane.normal.z, plane.distance);
				}
			}
			for (int j = planeCount; j < 6; j++)
			{
				s_shadowV[j] = new Vector4(0f, 0f, 0f, 1f);
			}
			if (planeCount != 0)
			{
				return planeCount;
			}
			return 6;
		}

		/// <summary>
		/// Submits the camera and direct-shadow draws for every batch. After a layout change, each
		/// property block is rebound: camera props read the visible list at VisibleOffset, shadow
		/// props at stride + offset, and other cameras at 6 * stride + offset.
		/// </summary>
		private static void Draw()
		{
			int count = s_batches.Count;
			long t = PhT();
			ApplyVertexDebug();
			ApplyPixelShave();
			VertexSweepTick();
			GpuValidatorTick();
			PhAcc(PhDrawTicks, t);
			if (s_bindingsDirty)
			{
				foreach (Batch batch in s_batches)
				{
					BindDebugRadius(batch);
					Bind(batch.CameraProps, batch.VisibleOffset);
					Bind(batch.ShadowProps, s_visibleStride + batch.VisibleOffset);
					if (batch.OtherProps != null)
					{
						BindOther(batch.OtherProps, 6 * s_visibleStride + batch.VisibleOffset);
					}
					BindSlotProps(batch);
				}
				s_bindingsDirty = false;
				s_bindEpoch++;
				// The cascade and local-light paths are flagged dirty here, so they rebind against
				// the new bindings.
				s_cascadesDirty = true;
				s_localDirty = true;
				s_bindingsDirtyOther = false;
			}
			bool cacheParams = BelriNiaPlugin.IndirectDrawParamsCache != null && BelriNiaPlugin.IndirectDrawParamsCache.Value;
			int calls = 0;
			int cameraDraws = 0;
			int shadowDraws = 0;
			long instances = 0L;
			long cameraTris = 0L;
			long shadowTris = 0L;
			long t2 = PhT();
			VegPrepassBegin(s_drawCamera);
			int cameraDrawSortMode = CameraDrawSortMode;
			if (cameraDrawSortMode != s_saidSortMode)
			{
				s_saidSortMode = cameraDrawSortMode;
				if (cameraDrawSortMode != 0)
				{
					EasyBakeLog.Info($"[Indirect] camera draw sort mode {cameraDrawSortMode}: the baked batches' camera draws are submitted in shader / material order{((cameraDrawSortMode >= 2) ? ", the opaque ones with one shared bounds box" : "")} ({count} batch(es) now)");
				}
			}
			// The sorted order is used only when both order arrays match the current batch count;
			// otherwise batches draw in index order.
			bool useOrder = cameraDrawSortMode >= 1 && s_orderCount == count && s_camOrderCount == count;
			Bounds bounds;
			// In sort mode 2 and up with a camera, opaque camera draws share one box centred on
			// the camera, with side 2 * farClipPlane. Otherwise the box is empty.
			if (cameraDrawSortMode < 2 || !(s_drawCamera != null))
			{
				Bounds emptyBounds = default(Bounds);
				bounds = emptyBounds;
			}
			else
			{
				bounds = new Bounds(s_drawCamera.transform.position, Vector3.one * (2f * s_drawCamera.farClipPlane));
			}
			Bounds worldBounds = bounds;
			bool sharedBounds = cameraDrawSortMode >= 2 && s_drawCamera != null;
			for (int i = 0; i < count; i++)
			{
				int index = (useOrder ? s_camOrder[i] : i);
				Batch batch = s_batches[index];
				if (batch.Count > 0 && HasMesh(batch))
				{
					instances += batch.Count;
					long tris = batch.Tris * batch.Count;
					// Batches at or past s_visWidth have no CPU verdict yet and are submitted
					// anyway, leaving the decision to the GPU args.
					bool seenByCamera = index >= s_visWidth || s_vis[index];
					bool seenByShadow = index >= s_visWidth || s_vis[s_visWidth + index];
					RenderParams rp;
					// A cached RenderParams is reused only for the same camera. Bounds, shadow
					// mode and props are set again because this frame may change them.
					if (cacheParams && batch.CachedRpOk && batch.CachedRpCamera == s_drawCamera)
					{
						rp = batch.CachedRp;
						rp.worldBounds = batch.World;
						rp.shadowCastingMode = ShadowCastingMode.Off;
						rp.matProps = batch.CameraProps;
					}
					else
					{
						rp = new RenderParams(batch.Material)
						{
							motionVectorMode = MotionVectorGenerationMode.Camera,
							worldBounds = batch.World,
							layer = batch.Layer,
							renderingLayerMask = batch.RenderingLayerMask,
							receiveShadows = batch.ReceiveShadows,
							shadowCastingMode = ShadowCastingMode.Off,
							matProps = batch.CameraProps,
							camera = s_drawCamera
						};
						if (cacheParams)
						{
							batch.CachedRp = rp;
							batch.CachedRpCamera = s_drawCamera;
							batch.CachedRpOk = true;
						}
					}
					if (seenByCamera && !CameraEmptySkip(index))
					{
						if (sharedBounds && IsOpaqueQueue(batch))
						{
							rp.worldBounds = worldBounds;
						}
						Material material = VegPrepassFor(batch, index);
						if (material != null)
						{
							RenderParams prepassRp = rp;
							prepassRp.material = material;
							// Camera draws read args entry index; shadow draws read s_batchCap +
							// index. This matches the per-view rows the clear kernel sizes.
							Graphics.RenderMeshIndirect(in prepassRp, batch.Mesh, s_argsBuf, 1, index);
						}
						else
						{
							Graphics.RenderMeshIndirect(in rp, batch.Mesh, s_argsBuf, 1, index);
						}
						calls++;
						cameraDraws++;
						cameraTris += tris;
					}
					// Direct shadow draws happen only when the cascade path is off and the batch
					// is not part of a caster group. Cascades record their own casters.
					if (batch.Shadows != ShadowCastingMode.Off && seenByShadow && !CascadesOn && !InCasterGroup(index))
					{
						rp.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
						rp.matProps = batch.ShadowProps;
						rp.worldBounds = batch.World;
						Graphics.RenderMeshIndirect(in rp, batch.Mesh, s_argsBuf, 1, s_batchCap + index);
						calls++;
						shadowDraws++;
						shadowTris += tris;
					}
				}
			}
			VegPrepassEnd();
			{
				// Merged sun-only caster draws count as shadow draws, and their triangles are
				// added through the ref argument.
				int mergedDraws = DrawMergedSunOnly(ref shadowTris);
				calls += mergedDraws;
				shadowDraws += mergedDraws;
				PhAcc(PhCamLoop, t2);
				s_phCamDraws += cameraDraws;
				s_phShadowDraws += shadowDraws;
				long t3 = PhT();
				MaybeReadBack(count);
				IntegrityTick(count);
				PhAcc(PhDrawTicks, t3);
				int shadowsBefore = shadowDraws;
				int cascadesDrawn = 0;
				int localDrawn = 0;
				// With cascades on, the cascade and light buffers are recorded; otherwise they are
				// detached so nothing stale replays.
				if (CascadesOn)
				{
					long t4 = PhT();
					cascadesDrawn = RecordCascades(count);
					shadowDraws += cascadesDrawn;
					PhAcc(9, t4);
					t4 = PhT();
					localDrawn = RecordLocal(count);
					shadowDraws += localDrawn;
					PhAcc(10, t4);
				}
				else
				{
					DetachCascades();
					DetachLocal();
				}
				if (IndirectStats.SplitOn)
				{
					IndirectStats.NoteDrawSplit(cameraDraws, shadowsBefore, cascadesDrawn, localDrawn);
				}
				long t5 = PhT();
				SubmitShadowPlaceholders(s_drawCamera);
				PhAcc(PhDrawTicks, t5);
				IndirectStats.NoteView(0, cameraDraws, instances, cameraTris);
				IndirectStats.NoteView(1, shadowDraws, instances, shadowTris);
				IndirectStats.NoteHeld(instances);
				LastCalls = calls;
				LastInstances = instances;
				LastBatches = count;
			}
		}

		/// <summary>
		/// Binds as usual, then points the visible list at the other-camera buffer when it exists.
		/// Bind must run first or the override is lost.
		/// </summary>
		private static void BindOther(MaterialPropertyBlock mpb, int visibleBase)
		{
			Bind(mpb, visibleBase);
			if (s_otherVisible != null)
			{
				mpb.SetBuffer(EbmIndirectAssets.IdVisible, s_otherVisible);
			}
		}

		/// <summary>
		/// Same as BindOther, but uses the separate cascade visible buffer only when cascades keep
		/// their own list.
		/// </summary>
		private static void BindCaster(MaterialPropertyBlock mpb, int visibleBase)
		{
			Bind(mpb, visibleBase);
			if (s_cascSeparate && s_cascVisible != null)
			{
				mpb.SetBuffer(EbmIndirectAssets.IdVisible, s_cascVisible);
			}
		}

		private static void Bind(MaterialPropertyBlock mpb, int visibleBase)
		{
			mpb.SetBuffer(EbmIndirectAssets.IdInstances, s_instBuf);
			mpb.SetBuffer(EbmIndirectAssets.IdVisible, s_visibleBuf);
			mpb.SetInteger(EbmIndirectAssets.IdVisibleBase, visibleBase);
			IndirectLooks.Bind(mpb);
		}

		/// <summary>
		/// Builds a one-line report. Many counters, the refusal reasons among them, are reset as
		/// they are reported, so each call covers the time since the last one.
		/// </summary>
		internal static string Describe()
		{
			if (!Active)
			{
				return "[Indirect] OFF (" + (s_off ?? "not drawn yet") + ")";
			}
			StringBuilder stringBuilder = new StringBuilder(256);
			stringBuilder.Append($"[Indirect] ON: {TakenGroups} group(s) taken, {RefusedGroups} on the instanced path; {s_batches.Count} batch(es), {s_live} instance slot(s) of {s_high}, {LastCalls} indirect draw(s) a frame");
			stringBuilder.Append($"; {s_layouts} full layout(s) + {s_moved} batch(es) placed alone, uploads {s_upSlots} slot(s) in {s_upRuns} run(s) ({s_upBytes / 1024} KB), {s_cascadeRecords} cascade + {s_localRecords} light-buffer re-record(s), {s_lastCascadeDraws} cascade + {s_lastLocalDraws} light caster draw(s) recorded in {s_slotCount} light buffer(s), other cameras {s_otherRenders} render(s) / {s_otherSent} draw(s), layer cut (1.2.490) in {s_layerCutRenders} own-pass render(s), {s_layerCutBatches} whole batch(es) not submitted");
			stringBuilder.Append($"; cascade draws recorded now {s_recCount[0]}/{s_recCount[1]}/{s_recCount[2]}/{s_recCount[3]} (replayed every frame; {s_lastCascadeDraws} in all)");
			stringBuilder.Append($"; caster material changes at the last full record {s_recMatSwitch[0]}/{s_recMatSwitch[1]}/{s_recMatSwitch[2]}/{s_recMatSwitch[3]} (the least SetPass calls those cascades can make; appended rows not counted); cascade scans skipped {s_recScanSkipped} (IndirectCascadeScanReuse)");
			s_recScanSkipped = 0;
			stringBuilder.Append($"; cull buffer binds {s_cbBound} done / {s_cbSkipped} skipped (IndirectCullBindCache)");
			s_cbBound = 0;
			s_cbSkipped = 0;
			stringBuilder.Append($"; cascade re-records by reason: {s_recForced} forced, {s_recGained} gained, {s_recStale} stale; {s_recAppends} append(s) of {s_recAppendedDraws} draw(s), appended now {s_appendCount[0]}/{s_appendCount[1]}/{s_appendCount[2]}/{s_appendCount[3]}; [Optimize] CascadeAppendOnGain {(AppendOnGainOn ? "on" : "off")}");
			stringBuilder.Append($"; camera draw sort mode {CameraDrawSortMode}{((CameraDrawSortMode >= 1 && (s_orderCount != s_batches.Count || s_camOrderCount != s_batches.Count)) ? " (order not current: index order this frame)" : "")}");
			stringBuilder.Append(" [keys: sparse " + (SparseOn ? "on" : "off") + ", stable " + (StableOn ? "on" : "off") + ", caster cull " + (CasterCullOn ? "on" : "off") + ", point faces " + (FacesOn ? "on" : "off") + "]");
			s_layouts = 0;
			s_cascadeRecords = 0;
			s_moved = 0;
			s_recForced = 0;
			s_recGained = 0;
			s_recStale = 0;
			s_recAppends = 0;
			s_recAppendedDraws = 0;
			s_upSlots = 0L;
			s_upRuns = 0L;
			s_upBytes = 0L;
			s_localRecords = 0;
			s_otherRenders = 0;
			s_otherSent = 0L;
			s_layerCutRenders = 0L;
			s_layerCutBatches = 0L;
			if (s_refusedWhy.Count > 0)
			{
				stringBuilder.Append("; refused:");
				foreach (KeyValuePair<string, int> item in s_refusedWhy)
				{
					stringBuilder.Append(' ').Append(item.Value).Append("x ")
						.Append(item.Key)
						.Append(';');
				}
			}
			s_refusedWhy.Clear();
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Errors in the grass shutdown are swallowed so that ReleaseAll still runs. Release errors
		/// are logged at debug level.
		/// </summary>
		internal static void Shutdown()
		{
			try
			{
				EbmIndirectGrass.Shutdown();
			}
			catch
			{
			}
			try
			{
				ReleaseAll();
			}
			catch (Exception ex)
			{
				EasyBakeLog.Debug("[Indirect] release threw: " + ex.Message);
			}
		}

		/// <summary>
		/// Clears the bind-cache references so the next Cull sees different buffers and binds
		/// again.
		/// </summary>
		private static void ReleaseAll()
		{
			try
			{
				EbmShaderWarm.ResetForWorld();
			}
			catch
			{
			}
			GateReset();
			StageReleaseAll();
			DetachCascades();
			VegPrepassRelease();
			DetachDepthCull();
			s_cbCs = null;
			s_cbCapture = null;
			s_cbRx = null;
			s_cbArgs = null;
			s_cbVisible = null;
			s_cbBatches = null;
			s_cbInstLod = null;
			s_cbInstBatch = null;
			s_cbInst = null;
			ReleaseLocal();
			ReleaseReceivers();
			EbmIndirectAssets.ReleaseClones();
			ReleaseMergedCasters();
			IndirectLooks.Release();
			s_cells.Clear();
			s_hasCaster.Clear();
			s_refused.Clear();
			s_groups.Clear();
			s_byKey.Clear();
			s_visWidth = 0;
			s_batches.Clear();
			s_free.Clear();
			Array.Clear(s_instBatch, 0, s_instBatch.Length);
			// Epoch wraps inside 0..511, so 511 + 1 becomes 0.
			Epoch = (Epoch + 1) & 0x1FF;
			s_high = (s_live = 0);
			s_dirtyMin = int.MaxValue;
			s_dirtyMax = -1;
			// The empty dirty range and the dirty layout and binding flags make the next frame
			// rebuild from scratch.
			s_layoutDirty = true;
			s_bindingsDirty = true;
			Release(ref s_cascScratch);
			Release(ref s_cascVisible);
			Release(ref s_otherScratch);
			Release(ref s_otherVisible);
			Release(ref s_instBuf);
			Release(ref s_instBatchBuf);
			Release(ref s_instLodBuf);
			Release(ref s_batchBuf);
			Release(ref s_visibleBuf);
			Release(ref s_argsBuf);
			s_visibleStride = 0;
			GpuReleaseFence.FlushAll();
			PresizeReset();
			SlotCompactReset();
			s_orderCount = 0;
			ClearWork();
			s_walkAll = true;
		}

		/// <summary>
		/// Hands the buffer to the release fence and nulls the field, so reference checks and later
		/// calls see it as gone.
		/// </summary>
		private static void Release(ref GraphicsBuffer b)
		{
			if (b != null)
			{
				GpuReleaseFence.Release(b);
				b = null;
			}
		}

		/// <summary>
		/// Returns 0 when there is no light or k is outside the current cascade count.
		/// </summary>
		internal static int CascadeRecorded(int k)
		{
			if (!(s_cbLight != null) || k < 0 || k >= s_cascadeCount)
			{
				return 0;
			}
			return s_recCount[k];
		}

		/// <summary>
		/// The CPU caster cull defaults to on when the config entry is missing.
		/// </summary>
		private static bool CasterCullOn
		{
			get
			{
				if (BelriNiaPlugin.IndirectCasterCpuCull != null)
				{
					return BelriNiaPlugin.IndirectCasterCpuCull.Value;
				}
				return true;
			}
		}

		/// <summary>
		/// A batch casts into cascade k only when it passes the shadow row (1) and cascade row 2+k
		/// of the CPU verdict, when caster culling is on. It must also not be too small for that
		/// cascade or known empty there.
		/// </summary>
		private static bool CascadeWants(int k, int i)
		{
			if (CasterCullOn && !VisRow(1, i))
			{
				return false;
			}
			if (CasterCullOn && !VisRow(2 + k, i))
			{
				return false;
			}
			if (SizeSkip(k, i))
			{
				return false;
			}
			return !EmptySkip(k, i);
		}

		private static bool SizeSkipOn
		{
			get
			{
				if (BelriNiaPlugin.IndirectCasterSizeSkip != null)
				{
					return BelriNiaPlugin.IndirectCasterSizeSkip.Value;
				}
				return true;
			}
		}

		/// <summary>
		/// Cascade 0 is never size-skipped. The projected diameter is 2·|extents|·MaxScale /
		/// (2·near·halfTan). Example: |extents| = 0.5, scale 1 and halfTan 0.5 give 1/50 = 0.02 at
		/// near 50 (kept) and 1/200 = 0.005 at near 200 (skipped against 0.01).
		/// </summary>
		private static bool SizeSkip(int k, int i)
		{
			if (k < 1 || !SizeSkipOn || i >= s_batches.Count)
			{
				return false;
			}
			float near = s_cascadeNear[k];
			if (near <= 0f)
			{
				return false;
			}
			float minScreen = ((BelriNiaPlugin.IndirectCasterMinScreen != null) ? BelriNiaPlugin.IndirectCasterMinScreen.Value : 0.01f);
			if (minScreen <= 0f)
			{
				return false;
			}
			Batch batch = s_batches[i];
			bool skip = 2f * batch.LocalBounds.extents.magnitude * batch.MaxScale / (2f * near * s_sizeHalfTan) < minScreen;
			if (skip)
			{
				s_sizeSkipped[k]++;
			}
			return skip;
		}

		private static bool AppendOnGainOn
		{
			get
			{
				if (BelriNiaPlugin.CascadeAppendOnGain != null)
				{
					return BelriNiaPlugin.CascadeAppendOnGain.Value;
				}
				return false;
			}
		}

		private static bool ScanReuseOn
		{
			get
			{
				if (BelriNiaPlugin.IndirectCascadeScanReuse != null)
				{
					return BelriNiaPlugin.IndirectCascadeScanReuse.Value;
				}
				return false;
			}
		}

		/// <summary>
		/// Snapshots the inputs of the cascade scan. ScanInputsSame compares them exactly, so any
		/// change to the empty stamp, FOV or a cascade near distance forces a new scan.
		/// </summary>
		private static void ScanStore()
		{
			s_scanClean = true;
			s_scanEmptyStamp = s_emptyStamp;
			s_scanHalfTan = s_sizeHalfTan;
			for (int i = 0; i < 4; i++)
			{
				s_scanNear[i] = s_cascadeNear[i];
			}
		}

		private static bool ScanInputsSame()
		{
			if (s_scanEmptyStamp != s_emptyStamp || s_scanHalfTan != s_sizeHalfTan)
			{
				return false;
			}
			for (int i = 0; i < 4; i++)
			{
				if (s_scanNear[i] != s_cascadeNear[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True only when the config enables cascade shadows and at least one cascade exists.
		/// </summary>
		private static bool CascadesOn
		{
			get
			{
				if (BelriNiaPlugin.IndirectCascadeShadows != null && BelriNiaPlugin.IndirectCascadeShadows.Value)
				{
					return s_cascadeCount > 0;
				}
				return false;
			}
		}
	}
}
