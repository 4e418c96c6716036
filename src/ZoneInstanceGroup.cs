using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using BelriNia.EasyBake.Indirect;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    internal class ZoneInstanceGroup
    {
        /// <summary>How many instances one Graphics.RenderMeshInstanced call draws: the engine
        /// splits and cycles arguments buffers at that count, so a larger run gains nothing.</summary>
        private const int MaxInstancesPerDraw = 1023;

        #region Disk cache hooks

        /// <summary>Loaded from a zone cache file rather than baked.</summary>
        public bool FromCache;

        /// <summary>How this group came to be, kept for the zone cache writer.</summary>
        public string DropNote;

        #endregion

        /// <summary>
        /// Matrices and Identities are parallel: index i in both is the same piece. Every add,
        /// remove, sort and partition moves them together.
        /// </summary>
        public readonly List<Matrix4x4> Matrices = new List<Matrix4x4>();
        public readonly List<MeshBaker.PieceIdentity> Identities = new List<MeshBaker.PieceIdentity>();

        /// <summary>Hash of the prefab this group instances.</summary>
        public int PrefabHash;

        public WearLook Look;
        public InstanceDefinition Definition;

        /// <summary>0 unknown, 1 a roof prefab, 2 not a roof (see EbmRoofs).</summary>
        private int _roofKnown;

        /// <summary>Whether this group's prefab is a roof; looked up once the scene exists.</summary>
        internal bool IsRoof
        {
            get
            {
                // Before ZNetScene exists, the answer is not cached. IsRoof returns false and asks
                // again on the next call.
                if (_roofKnown == 0 && ZNetScene.instance != null) _roofKnown = EbmRoofs.IsRoofPrefab(PrefabHash) ? 1 : 2;
                return _roofKnown == 1;
            }
        }

        /// <summary>Force the snow values to be recomputed on the next pass.</summary>
        public void MarkSnowDirty()
        {
            _snowDirty = true;
            EbmIndirect.MarkGroupDirty(this);
        }

        public int Count => Matrices.Count;

        public void Add(Matrix4x4 pieceLocalToWorld, MeshBaker.PieceIdentity identity)
        {
            // The definition's local offset is applied on top of the piece transform.
            Matrices.Add(pieceLocalToWorld * Definition.LocalOffset);
            EbmMeshCheck.NoteInstance(Matrices[Matrices.Count - 1], PrefabHash, "add");
            Identities.Add(identity);
            _ver++;
            EbmIndirect.MarkGroupDirty(this);
            // The other parts' matrices follow the instance list.
            _partsDirty = true;
            // While a paced pass is running, appended instances are picked up by EnsureSnow, which
            // resumes from the old end.
            if (_sIdx < 0) _snowDirty = true; // not while a paced pass is mid-list, or it would restart
        }

        /// <summary>Add a piece during play: the bounds are refit on next use and the snow store
        /// learns that the membership changed.</summary>
        public void AddLate(Matrix4x4 pieceLocalToWorld, MeshBaker.PieceIdentity identity)
        {
            Add(pieceLocalToWorld, identity);
            _boundsDirty = true;
            BelriNia.EasyBake.EbmSnowStore.GroupMembershipChanged(this);
        }

        /// <summary>From a zone cache file: the meshed piece joins with its cached matrix.</summary>
        /// <param name="instanceMatrix">The mesh's own transform (see InstanceDefinition).</param>
        public void AddCached(Matrix4x4 instanceMatrix, MeshBaker.PieceIdentity identity)
        {
            // The cached matrix is already the mesh transform, so LocalOffset is not applied again
            // as it is in Add.
            Matrices.Add(instanceMatrix);
            EbmMeshCheck.NoteInstance(instanceMatrix, PrefabHash, "from cache");
            Identities.Add(identity);
            _ver++; // invalidates the compacted parts and the cached non-first Matrices
            EbmIndirect.MarkGroupDirty(this);
            // The other parts' matrices follow the instance list.
            _partsDirty = true;
            if (_sIdx < 0) _snowDirty = true; // not while a paced pass is mid-list, or it would restart
        }

        /// <summary>Remove a piece from the group by swap-remove. Returns false if the piece isn't here.</summary>
        public bool TryRemove(MeshBaker.PieceIdentity identity)
        {
            int i = Identities.IndexOf(identity);
            if (i < 0) return false;
            int last = Matrices.Count - 1;
            // Swap-remove moves the last instance into slot i. This can put an exposed instance
            // among the covered prefix, which is why the snow values are always recomputed below.
            // When i is the last slot, it is assigned to itself and then removed.
            Matrices[i] = Matrices[last];
            Identities[i] = Identities[last];
            Matrices.RemoveAt(last);
            Identities.RemoveAt(last);
            _ver++; // invalidates the compacted parts and the cached non-first Matrices
            EbmIndirect.MarkGroupDirty(this);
            // Invalidate so the parts and snow values pick up the removal.
            _partsDirty = true;
            _snowDirty = true;
            // Unlike AddLate, removal refits the bounds immediately, because a shrinking group's
            // old box would stay too large.
            RecomputeBounds();
            BelriNia.EasyBake.EbmSnowStore.GroupMembershipChanged(this); // and the snow stores
            return true;
        }

        private Bounds _worldBounds;
        private bool _boundsDirty;
        public Bounds WorldBounds
        {
            get
            {
                // The flag is cleared first, so the refit runs once per change.
                if (_boundsDirty)
                {
                    _boundsDirty = false;
                    RecomputeBounds();
                }
                return _worldBounds;
            }
        }

        /// <summary>
        /// A group without a definition counts as casting shadows.
        /// </summary>
        public bool CastsShadows => Definition == null || Definition.CastsShadows;

        public void RecomputeBounds()
        {
            // An empty group gets zero-size bounds at the origin. Definition is read only when
            // instances exist.
            if (Matrices.Count == 0)
            {
                _worldBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds local = Definition.MeshBounds;
            Vector3 ext = local.extents;
            for (int i = 0; i < Matrices.Count; i++)
            {
                Matrix4x4 m = Matrices[i];
                // A conservative fit: the absolute rotation-scale part maps the box extents to a
                // world box. For example, extents (1, 0, 2) turned 45 degrees about Y give a world
                // x extent of 0.707 * 1 + 0.707 * 2 = 2.12.
                Vector3 wc = m.MultiplyPoint3x4(local.center);
                // Transform the extents through the absolute rotation part (conservative box fit).
                Vector3 we = new Vector3(
                    Mathf.Abs(m.m00) * ext.x + Mathf.Abs(m.m01) * ext.y + Mathf.Abs(m.m02) * ext.z,
                    Mathf.Abs(m.m10) * ext.x + Mathf.Abs(m.m11) * ext.y + Mathf.Abs(m.m12) * ext.z,
                    Mathf.Abs(m.m20) * ext.x + Mathf.Abs(m.m21) * ext.y + Mathf.Abs(m.m22) * ext.z);
                if (i == 0)
                {
                    // The first instance seeds the box. Encapsulating into default bounds would
                    // also take in the origin.
                    _worldBounds = new Bounds(wc, we * 2f);
                }
                else
                {
                    _worldBounds.Encapsulate(wc + we);
                    _worldBounds.Encapsulate(wc - we);
                }
            }
        }

        public void Draw(bool farTier, Camera camera = null)
        {
            int total = Matrices.Count;
            // A null camera marks the main per-frame pass. Per-frame state resets only here, so
            // the indirect path must claim the group again after this call each frame.
            if (camera == null)
            {
                // New frame: the indirect path claims this group again if it takes it.
                _indirectTaken = false;
                // An external looks change held back while the indirect path owned the group is
                // applied here, once the legacy draw runs again.
                if (_extPendingResplit)
                {
                    _extPendingResplit = false;
                    _snowDirty = true;
                }
            }
            if (total == 0) return;
            // Roofs are handed off only in the main pass while roof hiding is active. Draws for a
            // specific camera still draw them.
            if (camera == null && IsRoof && InstancedDraw.RoofHidingActive)
            {
                InstancedDraw.NoteRoof(this, farTier);
                return;
            }
            InstancePart[] parts = Definition.Parts;
            if (parts == null || parts.Length == 0) return;

            bool split = InstancedDraw.Split;
            long drawStart = split ? Stopwatch.GetTimestamp() : 0L;
            long drawTicks = 0;
            int snowCalls = 0, snowClearCalls = 0;

            // A change in baked dryness recomputes the snow values.
            bool wetDry = WetOverride.BakedDries;
            if (wetDry != _wetSeen)
            {
                _wetSeen = wetDry;
                _snowDirty = true;
            }
            // So does the snow field switching on or off.
            bool fieldNow = SnowFeed.FieldActive;
            if (fieldNow != _fieldSeen)
            {
                _fieldSeen = fieldNow;
                _snowDirty = true;
            }
            // And, while dryness is baked, a new inside-wet generation.
            if (wetDry && WetOverride.InsideGeneration != _insideGen)
            {
                _insideGen = WetOverride.InsideGeneration;
                _snowDirty = true;
            }

            bool snowLooksActive = SnowFeed.Active || wetDry || ExtCount > 0; // snow, baked dryness or an external look

            // A cell size change re-splits the snow runs.
            float cell = SnowCellSize;
            // A cell change does not dirty a running pass. Until a later pass rebuilds the runs
            // with the new cell, spatialS stays false.
            if (snowLooksActive && cell != _snowCell && _sIdx < 0) _snowDirty = true;
            if (snowLooksActive) EnsureSnow(total);
            else if (cell > 0f) EnsurePlainCells(total, cell);
            // Spatial snow runs need ranges built with the current cell and one bounds entry per
            // range. Runs built with cell 0 have no bounds.
            bool spatialS = snowLooksActive && cell > 0f && _snowCell == cell && _snowBounds.Count == _snowRanges.Count;
            // Plain cell runs are valid only for the order version they were sorted at.
            bool spatialP = !snowLooksActive && cell > 0f && _plainVer == _ver && _plainRanges.Count > 0;

            EnsurePartMatrices(parts);

            Bounds whole = WorldBounds;
            RunView view = RunView.For(camera);

            // Renderer and material following is re-checked once a second unless
            // InstancedFollowChecksEveryFrame asks for every frame.
            bool followNow = true;
            if (!BelriNiaPlugin.InstancedFollowChecksEveryFrame.Value)
            {
                float realtime = Time.realtimeSinceStartup;
                // Real time is used, so the throttle keeps running while game time is scaled or
                // paused.
                followNow = realtime >= _nextFollow;
                if (followNow) _nextFollow = realtime + 1f;
            }

            // Culling runs only in the main pass with cell splitting off. Cell runs already carry
            // their own bounds for culling.
            bool culled = camera == null && cell <= 0f && InstanceCull.Enabled && PrepareCull(parts, snowLooksActive, total);

            for (int p = 0; p < parts.Length; p++)
            {
                InstancePart part = parts[p];
                if (followNow)
                {
                    part.FollowRenderer();
                    InstanceDefinition.FollowSource(part.RenderParams.material);
                }
                Mesh mesh = farTier ? part.FarMesh : part.NearMesh;
                if (mesh == null) continue;

                // Part 0 draws from Matrices directly, and the other parts from their cached
                // products, which share its order.
                var matrices = p == 0 ? Matrices : _partMatrices[p];
                RenderParams rp = part.RenderParams;
                if (InstanceDefinition.DrawLateOn)
                    rp.material = InstanceDefinition.LateMaterial(rp.material);
                // The whole group's box is the default. DrawRun narrows it per run.
                rp.worldBounds = whole;
                if (camera != null) rp.camera = camera;

                // Small instances may skip shadow casting (config).
                if (rp.shadowCastingMode == ShadowCastingMode.On && InstancedDraw.NoShadowFor(whole, mesh))
                    rp.shadowCastingMode = ShadowCastingMode.Off;

                // Per-run LOD or shadow proxies draw through DrawRun.
                bool grid = view.Proxies || view.Lod;
                if (culled)
                {
                    long cullStart = split ? Stopwatch.GetTimestamp() : 0L;
                    // The compacted lists hold only visible instances, in _visIdx order, one list
                    // per part.
                    var cM = p == 0 ? _cM : _cPart[p];
                    for (int ri = 0; ri < _cRanges.Count; ri++)
                    {
                        (int start, int n) = _cRanges[ri];
                        // Compacted runs keep their own snow values.
                        rp.matProps = _cSnow ? _cBlocks[ri] : null;
                        if (grid)
                        {
                            DrawRun(ref snowCalls, part, mesh, rp, cM, start, n, whole, view, split, farTier);
                        }
                        else
                        {
                            Graphics.RenderMeshInstanced(rp, mesh, part.SubMesh, cM, instanceCount: n, startInstance: start);
                            snowCalls++;
                            if (split) InstancedDraw.NoteTris(mesh.GetIndexCount(part.SubMesh) / 3u * n, farTier, rp.shadowCastingMode != ShadowCastingMode.Off);
                        }
                    }
                    if (split) drawTicks += Stopwatch.GetTimestamp() - cullStart;
                    continue;
                }

                // Runs that go through DrawRun note their own triangles.
                bool flatSplit = !(grid || (snowLooksActive && SnowRangesUsable(total) && spatialS) || (!snowLooksActive && spatialP));
                if (split && camera == null && flatSplit)
                    InstancedDraw.NoteTris(mesh.GetIndexCount(part.SubMesh) / 3u * total, farTier, rp.shadowCastingMode != ShadowCastingMode.Off);
                if (snowLooksActive && SnowRangesUsable(total))
                {
                    long snowStart = split ? Stopwatch.GetTimestamp() : 0L;
                    int before = snowCalls;
                    for (int ri = 0; ri < _snowRanges.Count; ri++)
                    {
                        rp.matProps = _snowBlocks[ri];
                        if (!spatialS && !grid)
                        {
                            Graphics.RenderMeshInstanced(rp, mesh, part.SubMesh, matrices, _snowRanges[ri].n, _snowRanges[ri].start);
                            snowCalls++;
                        }
                        else
                            DrawRun(ref snowCalls, part, mesh, rp, matrices,
                                _snowRanges[ri].start, _snowRanges[ri].n, spatialS ? _snowBounds[ri] : whole, view, split && camera == null, farTier);
                    }
                    if (split)
                    {
                        drawTicks += Stopwatch.GetTimestamp() - snowStart;
                        snowClearCalls += snowCalls - before;
                    }
                }
                else
                {
                    long plainStart = split ? Stopwatch.GetTimestamp() : 0L;
                    if (spatialP)
                    {
                        for (int ri = 0; ri < _plainRanges.Count; ri++)
                            DrawRun(ref snowCalls, part, mesh, rp, matrices, _plainRanges[ri].start, _plainRanges[ri].n, _plainBounds[ri], view, split && camera == null, farTier);
                        if (split) drawTicks += Stopwatch.GetTimestamp() - plainStart;
                        continue;
                    }
                    // 1023 per draw: the same split the engine does beyond that anyway.
                    for (int b = 0; b < total; b += MaxInstancesPerDraw)
                    {
                        int n = Mathf.Min(MaxInstancesPerDraw, total - b);
                        if (grid)
                            DrawRun(ref snowCalls, part, mesh, rp, matrices, b, n, whole, view, split && camera == null, farTier);
                        else
                        {
                            Graphics.RenderMeshInstanced(rp, mesh, part.SubMesh, matrices, instanceCount: n, startInstance: b);
                            snowCalls++;
                        }
                    }
                    if (split) drawTicks += Stopwatch.GetTimestamp() - plainStart;
                }
            }
            if (split) InstancedDraw.NoteGroupDraw(Stopwatch.GetTimestamp() - drawStart, drawTicks, snowCalls, snowClearCalls, total * parts.Length, camera != null);
        }

        #region Per-cell work sharing (EbmInstancedCull)
        private bool PrepareCull(InstancePart[] parts, bool snow, int count)
        {
            // The cull runs as a posted job, and this draw uses the last finished result. With no
            // camera view this returns false and the group draws unculled.
            if (!InstanceCull.View(out Vector3 pos, out Vector3 fwd)) return false;
            // Compacted snow runs take their covered prefix from the snow order. Without ranges
            // built for this count there is no order to keep, so culling is skipped.
            if (snow && !SnowRangesUsable(count)) return false; // per-cell snow needs the compacted list to hold the snow order
            if (_spheresVer != _ver) BuildSpheres(count);
            if (_cullInFlight && _cullJob.Done)
            {
                _cullInFlight = false;
                InstanceCull.Job job = _cullJob;
                // A result computed for an older _ver indexes a list that has changed since, so it
                // is dropped and the next job is posted with the current version.
                if (job.Ver == _ver && job.OutCount >= 0)
                {
                    // The new index list is compared with the old one element by element, so a
                    // camera that sees the same instances causes no rebuild of the compacted
                    // lists.
                    bool changed = job.OutCount != _visCount || _visVer != _ver || _visSnowGen != _snowGen || _visSnow != snow;
                    if (!changed)
                        for (int i = 0; i < job.OutCount; i++)
                            if (job.Out[i] != _visIdx[i]) { changed = true; break; }
                    if (changed)
                    {
                        RebuildCompacted(parts, job.Out, job.OutCount, snow);
                        InstancedDraw.NoteCullRebuild();
                    }
                    _visCamPos = job.CamPos;
                    _visCamFwd = job.CamFwd;
                }
            }
            if (!_cullInFlight)
            {
                if (_cullJob == null) _cullJob = new InstanceCull.Job { Group = this };
                _cullJob.Spheres = _spheres;
                _cullJob.Count = count;
                _cullJob.Ver = _ver;
                InstanceCull.Post(_cullJob);
                _cullInFlight = true;
            }
            // A snapshot from another version, snow generation or snow mode is stale, so this
            // frame draws the full group instead.
            if (_visVer != _ver || _visSnowGen != _snowGen || _visSnow != snow || _visCount < 0) return false;
            // The snapshot is used only while the camera stays within 10 degrees and 20 m (400 =
            // 20 squared) of where the job saw it. Otherwise the full group is drawn.
            if (Vector3.Angle(_visCamFwd, fwd) > 10f || (pos - _visCamPos).sqrMagnitude > 400f) return false;
            InstancedDraw.NoteCull(count * parts.Length, _visCount * parts.Length);
            return true;
        }

        /// <summary>Bounding spheres in Matrices order: one world-space vector per instance,
        /// w = the half diagonal of the instance's world box.</summary>
        private void BuildSpheres(int count)
        {
            // At least one element, so an empty group still gets an array.
            Vector4[] s = new Vector4[Mathf.Max(count, 1)];
            Bounds b = Definition.MeshBounds;
            Vector3 ext = b.extents;
            for (int i = 0; i < count; i++)
            {
                Matrix4x4 m = Matrices[i];
                Vector3 c = m.MultiplyPoint3x4(b.center);
                Vector3 e = new Vector3(
                    Mathf.Abs(m.m00) * ext.x + Mathf.Abs(m.m01) * ext.y + Mathf.Abs(m.m02) * ext.z,
                    Mathf.Abs(m.m10) * ext.x + Mathf.Abs(m.m11) * ext.y + Mathf.Abs(m.m12) * ext.z,
                    Mathf.Abs(m.m20) * ext.x + Mathf.Abs(m.m21) * ext.y + Mathf.Abs(m.m22) * ext.z);
                // w is the length of the world box extents. For example, extents (1, 1, 1) give
                // 1.732.
                s[i] = new Vector4(c.x, c.y, c.z, e.magnitude);
            }
            _spheres = s;
            _spheresVer = _ver;
        }

        /// <summary>Rebuild the compacted render lists from a visible-index snapshot: runs are the
        /// normal 1023 split, with covered instances (index < _instCovered under snow) in their own
        /// runs, each with a property block of its snow values.</summary>
        private void RebuildCompacted(InstancePart[] parts, int[] idx, int n, bool snow)
        {
            // The index buffer grows to a power of two, at least 8, and never shrinks.
            if (_visIdx.Length < n) _visIdx = new int[Mathf.NextPowerOfTwo(Mathf.Max(n, 8))];
            System.Array.Copy(idx, _visIdx, n);
            _visCount = n;
            _visVer = _ver;
            _visSnowGen = _snowGen;
            _visSnow = snow;

            _cM.Clear();
            for (int i = 0; i < n; i++) _cM.Add(Matrices[idx[i]]);
            if (parts.Length > 1)
            {
                if (_cPart == null || _cPart.Length != parts.Length)
                    _cPart = new List<Matrix4x4>[parts.Length];
                for (int p = 1; p < parts.Length; p++)
                {
                    List<Matrix4x4> af = _partMatrices[p];
                    List<Matrix4x4> list = _cPart[p] ?? (_cPart[p] = new List<Matrix4x4>(n));
                    list.Clear();
                    for (int i = 0; i < n; i++) list.Add(af[idx[i]]);
                }
            }
            int snowN = 0;
            if (snow)
                while (snowN < n && idx[snowN] < _instCovered) snowN++;
            _cRanges.Clear();
            // Covered and exposed instances never share a run, because a covered run's block sets
            // wet to 0 for every instance in it.
            for (int b = 0; b < snowN; b += MaxInstancesPerDraw)
                _cRanges.Add((b, Mathf.Min(MaxInstancesPerDraw, snowN - b)));
            for (int b = snowN; b < n; b += MaxInstancesPerDraw)
                _cRanges.Add((b, Mathf.Min(MaxInstancesPerDraw, n - b)));
            _cSnow = snow;
            if (!snow) return;
            for (int ri = 0; ri < _cRanges.Count; ri++)
            {
                (int start, int cnt) = _cRanges[ri];
                int sz = SizeClass(cnt);
                if (ri >= _cBlocks.Count)
                {
                    _cBlocks.Add(new MaterialPropertyBlock());
                    _cVals.Add(new float[sz]);
                }
                else if (_cVals[ri].Length != sz)
                {
                    _cBlocks[ri] = new MaterialPropertyBlock();
                    _cVals[ri] = new float[sz];
                }
                float[] values = _cVals[ri];
                float sum = 0f;
                // Slots past cnt are zeroed, so a shorter run does not carry values left over from
                // an earlier, longer one.
                for (int j = 0; j < cnt; j++) { values[j] = _instVals[idx[start + j]]; sum += values[j]; }
                for (int j = cnt; j < values.Length; j++) values[j] = 0f;
                MaterialPropertyBlock mpb = _cBlocks[ri];
                mpb.Clear();
                mpb.SetFloatArray(SnowFeed.PropertyId, values);
                // The same property also gets the run's mean as a scalar.
                mpb.SetFloat(SnowFeed.PropertyId, cnt > 0 ? sum / cnt : 0f);
                mpb.SetFloatArray(SnowFeed.VedrPropertyId, values);
                mpb.SetFloat(SnowFeed.VedrPropertyId, cnt > 0 ? sum / cnt : 0f);
                // Covered runs read wet 0 while dryness is baked.
                if (_wetSeen && start < snowN) mpb.SetFloat(WetOverride.WetId, 0f);
            }
        }
        #endregion

        /// <summary>Draw n instances starting at start, at the LOD the run's distance calls for
        /// (skipped past the coarsest one), optionally casting the run's shadow from the next
        /// coarser LOD as a proxy.</summary>
        private static void DrawRun(ref int calls, InstancePart part, Mesh mesh, RenderParams rp, List<Matrix4x4> matrices,
            int start, int n, Bounds runBounds, RunView view, bool note, bool farTier)
        {
            // rp is a copy, so the per-run bounds and shadow mode do not leak back to the caller's
            // loop.
            rp.worldBounds = runBounds;
            Mesh[] lods = part.LodMeshes;
            int lod = 0;
            if (view.Lod && lods != null && lods.Length != 0)
            {
                // This is the distance from the camera to the nearest point of the run's box, and
                // 0 when the camera is inside it.
                float d = Mathf.Sqrt(runBounds.SqrDistance(view.Pos));
                lod = part.LodFor(d, 1f, view.HalfFovTan);
                if (lod < 0)
                {
                    if (note) InstancedDraw.NoteLod(-1, n);
                    return; // past the coarsest LOD's reach
                }
                mesh = lods[lod];
                if (note) InstancedDraw.NoteLod(lod, n);
            }
            bool casts = rp.shadowCastingMode != ShadowCastingMode.Off;
            long triS = note ? mesh.GetIndexCount(part.SubMesh) / 3u * n : 0L;
            Mesh proxy = null;
            // Only plain On casting gets a proxy. Other shadow modes draw the mesh as is.
            if (view.Proxies && casts && rp.shadowCastingMode == ShadowCastingMode.On && lods != null && lods.Length > 1)
            {
                // The shadow proxy is one LOD coarser than what is drawn.
                int band = view.Lod ? lod : (farTier && mesh != lods[0] ? 1 : 0);
                // The band is clamped to the coarsest LOD. When that equals the drawn mesh there
                // is no proxy. For example, with 3 LODs and lod 2, nextLod is 2.
                int nextLod = Mathf.Min(band + 1, lods.Length - 1);
                if (lods[nextLod] != mesh) proxy = lods[nextLod];
            }
            if (proxy != null)
            {
                // Two draws: the drawn mesh without shadows, then the coarser proxy as shadows
                // only.
                rp.shadowCastingMode = ShadowCastingMode.Off;
                Graphics.RenderMeshInstanced(rp, mesh, part.SubMesh, matrices, instanceCount: n, startInstance: start);
                rp.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                Graphics.RenderMeshInstanced(rp, proxy, part.SubMesh, matrices, instanceCount: n, startInstance: start);
                calls += 2;
                if (note)
                {
                    // The main mesh's triangles count as non-casting, and the proxy's triangles
                    // are noted separately.
                    InstancedDraw.NoteTris(triS, view.Lod ? lod > 0 : farTier, false);
                    InstancedDraw.NoteShadowProxyTris(proxy.GetIndexCount(part.SubMesh) / 3u * n);
                }
                return;
            }
            Graphics.RenderMeshInstanced(rp, mesh, part.SubMesh, matrices, instanceCount: n, startInstance: start);
            calls += 1;
            if (note) InstancedDraw.NoteTris(triS, view.Lod ? lod > 0 : farTier, casts);
        }

        /// <summary>Camera-side settings for drawing runs, evaluated once per group draw.</summary>
        internal struct RunView
        {
            public bool Lod, Proxies;
            public Vector3 Pos;
            public float HalfFovTan;

            internal static RunView For(Camera camera)
            {
                var v = new RunView
                {
                    Lod = BelriNiaPlugin.InstancedCellLod != null && BelriNiaPlugin.InstancedCellLod.Value,
                    Proxies = BelriNiaPlugin.InstancedShadowProxies != null && BelriNiaPlugin.InstancedShadowProxies.Value,
                };
                // Without LOD or proxies no camera is needed, so the lookup is skipped.
                if (!v.Lod && !v.Proxies) return v;
                var cam = camera != null ? camera : Camera.main;
                // With no camera, LOD is off. Proxies stay on and fall back to the farTier band in
                // DrawRun.
                if (cam == null) { v.Lod = false; return v; }
                v.Pos = cam.transform.position;
                v.HalfFovTan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                return v;
            }
        }

        private static int s_rsFrame = -1;


        #region Re-split profiling

        private static long s_frCoverTicks, s_frExposureTicks, s_frFinishTicks, s_worstCoverTicks, s_worstExposureTicks, s_worstFinishTicks;

        /// <summary>A frame whose re-splits take this long is counted in the 30 s summary as a slow frame.</summary>
        private const double ResplitSlowMs = 20.0;
        private static int s_rsGroups, s_rsInstances, s_rsSlowFrames;
        private static long s_rsTicks, s_rsWorstTicks;

        /// <summary>Adds a re-split's cost to this frame's totals, flushing the previous frame's first.</summary>
        private static void NoteResplit(long ticks, int instances)
        {
            int frame = Time.frameCount;
            // The first note of a new frame flushes the previous frame's totals.
            if (frame != s_rsFrame) { FlushResplitFrame(); s_rsFrame = frame; }
            s_rsTicks += ticks;
            s_rsGroups++;
            s_rsInstances += instances;
            EbmChurn.NoteResplit(instances, ticks);
        }

        // Per-frame budget for the sliced re-split, and its counters.
        private static long s_budgetUsedTicks;
        private static int s_budgetFrame = -1, s_slicedGroups, s_slicedCalls, s_deferredCalls;
        private static int s_passResumed, s_restartDirty, s_restartCount;
        private static int s_splits, s_splitInstances, s_splitRoofed;
        private static float s_nextSplitSummary;
        private static float s_nextSnowLog;

        /// <summary>How many instances the sliced pass handles between budget checks when dryness is not baked.</summary>
        private const int SliceStep = 4;

        private static double Ms(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

        private static string ResplitSplit(long total, long cover, long exposure, long finish)
        {
            // Clamped at zero when the measured parts exceed the total.
            long other = Math.Max(0L, total - cover - exposure - finish);
            return $"Core coverage {Ms(cover):F1} ms, exposure test (FTS / roof ray) {Ms(exposure):F1} ms, finish {Ms(finish):F1} ms, EBM loop {Ms(other):F1} ms";
        }

        /// <summary>Logs the frame if it was slow, then resets the frame counters.</summary>
        private static void FlushResplitFrame()
        {
            if (s_rsGroups == 0) return;
            double total = s_rsTicks * 1000.0 / Stopwatch.Frequency;
            // The worst frame's breakdown is kept for the 30 s summary.
            if (s_rsTicks > s_rsWorstTicks)
            {
                s_rsWorstTicks = s_rsTicks;
                s_worstCoverTicks = s_frCoverTicks;
                s_worstExposureTicks = s_frExposureTicks;
                s_worstFinishTicks = s_frFinishTicks;
            }
            if (total >= ResplitSlowMs)
            {
                s_rsSlowFrames++;
                EasyBakeLog.Debug($"[SnowBake] frame {s_rsFrame}: EBM re-split (incl. Core/FTS calls) {total:F1} ms over {s_rsGroups} group(s), {s_rsInstances} instance(s): {ResplitSplit(s_rsTicks, s_frCoverTicks, s_frExposureTicks, s_frFinishTicks)} (snow {(SnowFeed.Active ? "on" : "off")}, rain {(WetOverride.Raining ? "on" : "off")})");
            }
            s_rsTicks = 0;
            s_rsGroups = 0;
            s_rsInstances = 0;
            long zero = 0L; s_frFinishTicks = s_frExposureTicks = s_frCoverTicks = zero;
        }

        #endregion

        /// <summary>True when the snow ranges were built for the current instance count.</summary>
        private bool SnowRangesUsable(int count) { return _snowRanges.Count > 0 && _snowRangesCount == count; }

        #region Re-split instrumentation

        /// <summary>Ticks per frame the sliced re-split may spend on EnsureSnow work
        /// (SnowResplitBudgetMs, 2 ms by default); 0 or less disables the budget.</summary>
        private static long BudgetTicks()
        {
            BepInEx.Configuration.ConfigEntry<float> cfg = BelriNiaPlugin.SnowResplitBudgetMs;
            float budget = cfg != null ? cfg.Value : 2f;
            // For example, 2 ms at a 10 MHz Stopwatch.Frequency gives 20,000 ticks. A
            // long.MaxValue budget never runs out.
            return budget <= 0f ? long.MaxValue : (long)(budget * Stopwatch.Frequency / 1000.0);
        }

        #endregion

        private void EnsureSnow(int count)
        {
            // Steady state: no rebake pending and the last pass finished.
            if (!_snowDirty && _sIdx < 0 && _snowRanges.Count > 0) return;
            if (_snowDirty || _sIdx < 0 || _sCount != count)
            {
                // Appended-only growth resumes the pass from the old end instead of discarding
                // the finished part; anything else restarts the pass.
                if (!_snowDirty && _sIdx >= 0 && count > _sCount && _sVal != null)
                {
                    // Resizing keeps the values already computed for indices below the old count.
                    if (_sVal.Length < count) { Array.Resize(ref _sVal, count); Array.Resize(ref _sRoofed, count); }
                    _sCount = count;
                    s_passResumed++;
                }
                else
                {
                    if (_sIdx >= 0) { if (_snowDirty) s_restartDirty++; else s_restartCount++; }
                    _snowDirty = false;
                    _sIdx = 0;
                    _sCount = count;
                    _sCovered = 0;
                    _sCalls = 0;
                    // New arrays are allocated only when the length changes. A restarted pass
                    // overwrites every index from 0, so old contents need no clearing.
                    if (_sVal == null || _sVal.Length != count) { _sVal = new float[count]; _sRoofed = new bool[count]; }
                }
            }
            long budgetT0 = Stopwatch.GetTimestamp();
            if (Time.frameCount != s_rsFrame)
            {
                // Re-split work from earlier frames is flushed here when nothing else did.
                FlushResplitFrame();
                s_rsFrame = Time.frameCount;
            }
            int frame = Time.frameCount;
            if (frame != s_budgetFrame) { s_budgetFrame = frame; s_budgetUsedTicks = 0; }
            long budget = BudgetTicks();
            // The budget is shared by all groups in a frame. Once it is spent, the pass keeps its
            // place (_sIdx) and the runs from the previous finished pass keep drawing.
            if (budget != long.MaxValue && s_budgetUsedTicks >= budget) { s_deferredCalls++; return; } // this frame's budget is spent: a later draw resumes
            // The first slice of a frame always handles at least one instance before checking the
            // budget. This keeps passes advancing even when one instance costs more than the whole
            // budget.
            bool firstSlice = s_budgetUsedTicks == 0;
            _sCalls++;
            var values = _sVal;
            var roofed = _sRoofed;
            int covered = _sCovered;
            var bounds = Definition.MeshBounds;
            var ext = bounds.extents;
            int from = _sIdx;
            // The budget is checked every instance while dryness is baked, otherwise every SliceStep.
            int stride = _wetSeen ? 1 : SliceStep;

            for (int i = _sIdx; i < count; i++)
            {
                // The budget is checked at from, from + stride, and so on. For example, with from
                // = 10 and stride 4 the checks fall at 10, 14 and 18.
                if ((i - from) % stride == 0
                    && (!firstSlice || i > from)
                    && s_budgetUsedTicks + (Stopwatch.GetTimestamp() - budgetT0) > budget)
                {
                    _sIdx = i;
                    _sCovered = covered;
                    long spent = Stopwatch.GetTimestamp() - budgetT0;
                    s_budgetUsedTicks += spent;
                    NoteResplit(spent, i - from);
                    return; // resume next slice
                }
                // A stored external look replaces the computed one. Its y at or below 0 counts the
                // instance as roofed.
                if (ExtCount > 0 && BelriNia.EasyBake.EbmSnowStore.TryGet(Identities[i], out Vector2 stored))
                {
                    values[i] = stored.x;
                    roofed[i] = stored.y <= 0f;
                    if (roofed[i]) covered++;
                    continue;
                }
                // Pieces held plain get no snow and count as open.
                if (BelriNia.EasyBake.EbmSnowStore.HoldPlain(Identities[i]))
                {
                    values[i] = 0f;
                    roofed[i] = false;
                    continue;
                }
                var m = Matrices[i];
                // Coverage is sampled at the instance pivot, and the exposure and overhead tests
                // use the bounds center.
                var origin = new Vector3(m.m03, m.m13, m.m23); // instance transform, not the bounds center
                var centerWorld = m.MultiplyPoint3x4(bounds.center);
                // Snow follows the local up (see SnowFeed.UpAt); the half height is the extents
                // projected on it.
                var snowUp = SnowFeed.UpAt(centerWorld);
                // Half of the box's height along snowUp. For example, unrotated and with snowUp as
                // world up, this is ext.y.
                float halfSnowRadius =
                    Mathf.Abs(Vector3.Dot(snowUp, m.GetColumn(0))) * ext.x +
                    Mathf.Abs(Vector3.Dot(snowUp, m.GetColumn(1))) * ext.y +
                    Mathf.Abs(Vector3.Dot(snowUp, m.GetColumn(2))) * ext.z;
                long csStart = Stopwatch.GetTimestamp();
                float cover = SnowFeed.CoverageAt(origin);
                long csEnd = Stopwatch.GetTimestamp();
                s_frCoverTicks += csEnd - csStart;
                // Without baked dryness, an instance with no cover needs no shelter test. It reads
                // 0 and open.
                if (cover <= 0.001f && !_wetSeen) { values[i] = 0f; roofed[i] = false; continue; } // with baked dryness the shelter test is still needed
                // With the snow field on and dryness not baked, exposure is taken as 1 and the
                // exposure lookup is skipped.
                float exposed = _fieldSeen && !_wetSeen ? 1f
                    : ExposureCache.Get(Identities[i].PrefabHash, centerWorld + snowUp * halfSnowRadius, snowUp);
                s_frExposureTicks += Stopwatch.GetTimestamp() - csEnd;
                roofed[i] = exposed <= 0.001f;
                // With the snow field on, the value is the raw cover even for roofed instances.
                values[i] = _fieldSeen ? cover : (roofed[i] ? 0f : cover * exposed);
                // With baked dryness, something overhead also counts as a roof.
                if (!roofed[i] && _wetSeen && WetOverride.Overhead(centerWorld - snowUp * halfSnowRadius)) roofed[i] = true;
                if (roofed[i]) covered++;
            }
            long sortStart = Stopwatch.GetTimestamp();
            // The pass is marked done before the reorder and run rebuild, so later changes dirty
            // the values instead of resuming.
            _sIdx = -1; // pass complete
            // A looks change that arrived mid-pass dirties the values only now, so the next draw
            // starts a fresh pass instead of restarting this one partway.
            if (_snowDirtyAgain) { _snowDirtyAgain = false; _snowDirty = true; }
            if (_sCalls > 1)
            {
                s_slicedGroups++;
                s_slicedCalls += _sCalls;
            }
            if (_wetSeen) WetOverride.NoteBaked(covered, count - covered);
            // Roofed instances go first; the reorder is skipped when none is left in the tail.
            bool hasExposed = true;
            // Finds whether any roofed instance sits at or after index covered. If none does, the
            // roofed ones already form the prefix [0, covered) and the reorder is skipped.
            for (int i = covered; i < count && hasExposed; i++)
                if (roofed[i]) hasExposed = false;
            if (covered > 0 && covered < count && !hasExposed)
            {
                var m2 = new List<Matrix4x4>(count);
                var i2 = new List<MeshBaker.PieceIdentity>(count);
                var v2 = new float[count];
                int w = 0;
                // Two passes give a stable partition: roofed first, then open, each keeping its
                // relative order. Matrices, Identities and values move together.
                for (int pass = 0; pass < 2; pass++)
                    for (int i = 0; i < count; i++)
                        if (roofed[i] == (pass == 0))
                        {
                            m2.Add(Matrices[i]);
                            i2.Add(Identities[i]);
                            v2[w++] = values[i];
                        }
                Matrices.Clear(); Matrices.AddRange(m2);
                Identities.Clear(); Identities.AddRange(i2);
                values = v2;
                _partsDirty = true;
                // The new order invalidates the cull spheres, the cull snapshot, the plain cells
                // and the part matrices, all of which index by position.
                _ver++;
                EbmIndirect.MarkGroupDirty(this);
            }
            float cell = SnowCellSize;
            _snowRanges.Clear();
            _snowBounds.Clear();
            if (cell > 0f)
            {
                // Spatial order inside both halves (covered first): the draws then cull per cell.
                SortByCell(0, covered, values, cell);
                SortByCell(covered, count, values, cell);
                AddCellRanges(0, covered, cell, _snowRanges, _snowBounds);
                AddCellRanges(covered, count, cell, _snowRanges, _snowBounds);
                _partsDirty = true;
                _ver++; // cached non-first Matrices for the other parts follow the new order
            }
            else
            {
                for (int b = 0; b < covered; b += MaxInstancesPerDraw) _snowRanges.Add((b, Mathf.Min(MaxInstancesPerDraw, covered - b)));
                for (int b = covered; b < count; b += MaxInstancesPerDraw) _snowRanges.Add((b, Mathf.Min(MaxInstancesPerDraw, count - b)));
            }
            _snowCell = cell;
            _snowRangesCount = count;
            // The array grows to a power of two, at least 8, and never shrinks. Readers bound
            // their index by _snowRangesCount, not by the array length.
            if (_instVals == null || _instVals.Length < count) _instVals = new float[Mathf.NextPowerOfTwo(Mathf.Max(count, 8))];
            System.Array.Copy(values, _instVals, count);
            _instCovered = covered;
            // The bumped generation makes PrepareCull drop compacted runs that were built from the
            // previous values.
            _snowGen++;
            // Per run: the block carries the run's own values and their mean.
            for (int ri = 0; ri < _snowRanges.Count; ri++)
            {
                (int start, int cnt) = _snowRanges[ri];
                int sz = SizeClass(cnt);
                if (ri >= _snowBlocks.Count)
                {
                    _snowBlocks.Add(new MaterialPropertyBlock());
                    _snowValues.Add(new float[sz]);
                }
                else if (_snowValues[ri].Length != sz)
                {
                    _snowBlocks[ri] = new MaterialPropertyBlock();
                    _snowValues[ri] = new float[sz];
                }
                float[] run = _snowValues[ri];
                float sum = 0f;
                for (int j = 0; j < cnt; j++)
                {
                    run[j] = values[start + j];
                    sum += run[j];
                }
                for (int j = cnt; j < run.Length; j++) run[j] = 0f;
                MaterialPropertyBlock mpb = _snowBlocks[ri];
                mpb.Clear();
                mpb.SetFloatArray(SnowFeed.PropertyId, run);
                mpb.SetFloat(SnowFeed.PropertyId, cnt > 0 ? sum / cnt : 0f);
                mpb.SetFloatArray(SnowFeed.VedrPropertyId, run);
                mpb.SetFloat(SnowFeed.VedrPropertyId, cnt > 0 ? sum / cnt : 0f);
                if (_wetSeen && start < covered) mpb.SetFloat(WetOverride.WetId, 0f);
            }
            long budgetT1 = Stopwatch.GetTimestamp();
            long passTicks = budgetT1 - budgetT0;
            s_frFinishTicks += budgetT1 - sortStart; // reorder, sort and per-run block bake
            s_budgetUsedTicks += passTicks;
            // Only the instances handled in this call are counted: count minus where this slice
            // began.
            NoteResplit(passTicks, count - from);
            s_splits++;
            s_splitInstances += count;
            s_splitRoofed += covered;
            if (Time.time >= s_nextSplitSummary)
            {
                s_nextSplitSummary = Time.time + 30f;
                EasyBakeLog.Debug($"[SnowBake] last 30 s: {s_splits} group re-split(s), {s_splitInstances} instance(s), {s_splitRoofed} roofed/dry{(WetOverride.Raining ? " (raining)" : "")}; worst frame of EBM re-split (incl. Core/FTS calls) {s_rsWorstTicks * 1000.0 / Stopwatch.Frequency:F1} ms ({ResplitSplit(s_rsWorstTicks, s_worstCoverTicks, s_worstExposureTicks, s_worstFinishTicks)}), {s_rsSlowFrames} frame(s) over {ResplitSlowMs:0} ms; {ZoneTracker.SnowAreaSummary()}; per-group lines: [Batching] VerboseLogging");
                EasyBakeLog.Debug($"[SnowBake] passes last 30 s: {s_passResumed} resumed past appended instance(s), restarted {s_restartDirty} (inputs changed / removal / reorder) + {s_restartCount} (count shrank); budget checked every {(WetOverride.BakedDries ? 1 : SliceStep)} instance(s) now; {BelriNia.EasyBake.ExposureCache.Take30s()}"); s_passResumed = s_restartDirty = s_restartCount = 0;
                if (s_slicedGroups > 0)
                {
                    float cfgBudget = BelriNiaPlugin.SnowResplitBudgetMs != null ? BelriNiaPlugin.SnowResplitBudgetMs.Value : 2f;
                    EasyBakeLog.Debug($"[SnowBake] re-split sliced: {s_slicedGroups} group(s) over {s_slicedCalls} frame(s), {s_deferredCalls} deferred draw(s), worst {s_rsWorstTicks * 1000.0 / Stopwatch.Frequency:F1} ms (budget {cfgBudget:0.#} ms a frame)");
                }
                s_deferredCalls = s_slicedCalls = s_slicedGroups = 0;
                s_splitRoofed = s_splitInstances = s_splits = 0;
                s_rsWorstTicks = 0;
                s_rsSlowFrames = 0;
                long z = 0L;
                s_worstFinishTicks = s_worstExposureTicks = s_worstCoverTicks = z;
            }
            if (BelriNiaPlugin.BatchingVerbose != null && BelriNiaPlugin.BatchingVerbose.Value && Time.time >= _nextSnowDebug)
            {
                _nextSnowDebug = Time.time + 10f;
                GameObject central = ZNetScene.instance != null ? SafePrefab.Get(PrefabHash) : null;
                float meanVal = 0f;
                for (int k = 0; k < count; k++) meanVal += values[k];
                System.Text.StringBuilder shd = new System.Text.StringBuilder();
                foreach (InstancePart shp in Definition.Parts)
                {
                    Material m = shp.RenderParams.material;
                    Shader s = m != null ? m.shader : null;
                    shd.Append($" '{(m != null ? m.name : "null")}'={(s != null ? s.name : "null")}#{(s != null ? s.GetInstanceID() : 0)}");
                }
                EasyBakeLog.Debug($"[SnowBake] '{(central != null ? central.name : PrefabHash.ToString())}' {count} instance(s), mean _FiresSnowBiome {(count > 0 ? meanVal / count : 0f):0.00}, {covered} roofed; shaders:{shd}");
            }
            if (Time.time >= s_nextSnowLog && BelriNiaPlugin.BatchingVerbose != null)
            {
                s_nextSnowLog = Time.time + 10f;
                GameObject central = ZNetScene.instance != null ? SafePrefab.Get(PrefabHash) : null;
                EasyBakeLog.Debug($"[Snow] '{(central != null ? central.name : PrefabHash.ToString())}' group: {covered} of {count} instance(s) under a roof (snow 0), {count - covered} open; {_snowRanges.Count} draw(s)");
            }
        }

        /// <summary>Configured cell edge in meters (0 = unsplit).</summary>
        internal static float CellSize
        {
            get
            {
                ConfigEntry<float> cfg = BelriNiaPlugin.InstancedCellSizeMeters;
                return cfg != null ? cfg.Value : 0f;
            }
        }

        /// <summary>Buffer size class for a shared property block (see _snowBlocks): 8, or the next
        /// power of two up to MaxInstancesPerDraw, so runs of similar counts reuse the same arrays.</summary>
        private static int SizeClass(int n)
        {
            // Examples: 5 gives 8, 9 gives 16, and 600 gives 1024, which is clamped to 1023.
            return n <= 8 ? 8 : Mathf.Min(MaxInstancesPerDraw, Mathf.NextPowerOfTwo(n));
        }

        private static long CellKey(Matrix4x4 m, float cell)
        {
            // Cell coordinates on X and Z. gx fills the high 32 bits, and gz is masked to the low
            // 32 so a negative gz cannot sign-extend into them. For example, x = -5 with a 16 m
            // cell gives gx = -1.
            long gx = (long)Mathf.Floor(m.m03 / cell);
            long gz = (long)Mathf.Floor(m.m23 / cell);
            return (gx << 32) ^ (gz & 0xFFFFFFFFL);
        }

        private readonly List<Matrix4x4> _sortM = new List<Matrix4x4>();
        private readonly List<MeshBaker.PieceIdentity> _sortId = new List<MeshBaker.PieceIdentity>();
        private static readonly CellOrder s_cellOrder = new CellOrder();
        private long[] _cellKeys;
        private int[] _cellOrder;
        private float[] _sortV;

        /// <summary>Sort [from, to) instances by cell key; values, when given, move in step (the
        /// snow path). Stable, so presorted input keeps its order.</summary>
        private void SortByCell(int from, int to, float[] values, float cell)
        {
            int n = to - from;
            if (n < 2) return;
            if (_cellKeys == null || _cellKeys.Length < n)
            {
                _cellKeys = new long[Mathf.NextPowerOfTwo(n)];
                _cellOrder = new int[_cellKeys.Length];
            }
            for (int i = 0; i < n; i++)
            {
                _cellKeys[i] = CellKey(Matrices[from + i], cell);
                _cellOrder[i] = i;
            }
            s_cellOrder.Keys = _cellKeys;
            // Array.Sort is not stable on its own. The index tie-break in CellOrder makes the
            // result stable.
            System.Array.Sort(_cellOrder, 0, n, s_cellOrder);
            // The comparer is shared and static. Its keys are cleared so it holds no group's
            // array, and it is not reentrant.
            s_cellOrder.Keys = null;
            _sortM.Clear();
            _sortId.Clear();
            // _sortV is sized with the key buffer, so one growth serves both.
            if (values != null) { if (_sortV == null || _sortV.Length < n) _sortV = new float[_cellKeys.Length]; }
            for (int i = 0; i < n; i++)
            {
                int from2 = from + _cellOrder[i];
                _sortM.Add(Matrices[from2]);
                _sortId.Add(Identities[from2]);
                if (values != null) _sortV[i] = values[from2];
            }
            for (int i = 0; i < n; i++)
            {
                Matrices[from + i] = _sortM[i];
                Identities[from + i] = _sortId[i];
                if (values != null) values[from + i] = _sortV[i];
            }
        }

        /// <summary>Cell-ordered key comparer for SortByCell (allocation-free): cell key, then
        /// array index.</summary>
        private sealed class CellOrder : System.Collections.Generic.IComparer<int>
        {
            internal long[] Keys;
            public int Compare(int a, int b) { int c = Keys[a].CompareTo(Keys[b]); return c != 0 ? c : a.CompareTo(b); }
        }

        /// <summary>After a sort: one (start,n) run per cell, split again at MaxInstancesPerDraw,
        /// and the world bounds of each run.</summary>
        private void AddCellRanges(int from, int to, float cell, List<(int start, int n)> ranges, List<Bounds> bounds)
        {
            int i = from;
            while (i < to)
            {
                long key = CellKey(Matrices[i], cell);
                int j = i + 1;
                while (j < to && j - i < MaxInstancesPerDraw && CellKey(Matrices[j], cell) == key) j++;
                ranges.Add((i, j - i));
                bounds.Add(BoundsOf(i, j - i));
                i = j;
            }
        }

        private Bounds BoundsOf(int start, int n)
        {
            // RecomputeBounds over a subrange.
            Bounds bounds = Definition.MeshBounds;
            Vector3 ext = bounds.extents;
            // AddCellRanges always passes n of at least 1, so b is seeded by the first instance.
            Bounds b = default;
            for (int i = start; i < start + n; i++)
            {
                Matrix4x4 m = Matrices[i];
                Vector3 wc = m.MultiplyPoint3x4(bounds.center);
                Vector3 we = new Vector3(
                    Mathf.Abs(m.m00) * ext.x + Mathf.Abs(m.m01) * ext.y + Mathf.Abs(m.m02) * ext.z,
                    Mathf.Abs(m.m10) * ext.x + Mathf.Abs(m.m11) * ext.y + Mathf.Abs(m.m12) * ext.z,
                    Mathf.Abs(m.m20) * ext.x + Mathf.Abs(m.m21) * ext.y + Mathf.Abs(m.m22) * ext.z);
                if (i == start) b = new Bounds(wc, we * 2f);
                else { b.Encapsulate(wc + we); b.Encapsulate(wc - we); }
            }
            return b;
        }

        /// <summary>Snow-off counterpart of the snow path's cell split: sorted, cell ranges built,
        /// bounds cached, and re-sorted only when the version or the cell size changes.</summary>
        private void EnsurePlainCells(int count, float cell)
        {
            if (_plainVer == _ver && _plainCell == cell && _plainRanges.Count > 0) return;
            SortByCell(0, count, null, cell);
            // The sort changes positions, so the version is bumped before the plain runs record
            // it.
            _ver++;
            _partsDirty = true;
            _plainRanges.Clear();
            _plainBounds.Clear();
            AddCellRanges(0, count, cell, _plainRanges, _plainBounds);
            _plainVer = _ver;
            _plainCell = cell;
            _snowDirty = true; // the order changed under the snow values
        }

        /// <summary>Order version for indirect buffer churn checks (bumped on membership and
        /// reordering).</summary>
        internal int Version => _ver;
        private int _ver;

        /// <summary>The instance matrices of part p (part 0 is Matrices itself).</summary>
        internal List<Matrix4x4> MatricesForPart(int p)
        {
            if (p == 0) return Matrices;
            EnsurePartMatrices(Definition.Parts);
            return _partMatrices[p];
        }

        /// <summary>True when the group needs the legacy per-frame draw: only while a camera
        /// hides baked roofs and this group is a roof.</summary>
        internal bool IndirectNeedsLegacy(out string why)
        {
            if (IsRoof && InstancedDraw.RoofHidingActive)
            {
                why = "a camera hides baked roofs (live map)";
                return true;
            }
            why = null;
            return false;
        }

        /// <summary>Snow state generation: bumped once per finished snow pass.</summary>
        internal int SnowGeneration => _snowGen;

        /// <summary>True when any per-instance look may apply.</summary>
        internal bool LooksActive => AmountLooksActive || ShapeCount > 0 || EbmSnowStore.ShapeSourceOn;

        /// <summary>
        /// The same condition Draw uses for snowLooksActive and PrepareLooksForIndirect uses for
        /// amt.
        /// </summary>
        private bool AmountLooksActive => SnowFeed.Active || WetOverride.BakedDries || ExtCount > 0;

        internal int ShapeCount, ShapeGen;

        internal void ShapeLooksChanged()
        {
            ShapeGen++;
            EbmIndirect.MarkGroupDirty(this);
        }

        internal int CapJoinGen, CapAnnounceGen;

        internal int CapVariantGen;

        // External looks on this group's pieces (see EbmSnowStore) and their change count.
        internal int ExtCount, ExtGen;

        internal void ExternalLooksChanged()
        {
            ExtGen++;
            EbmIndirect.MarkGroupDirty(this);
            // Taken by the indirect path: re-split once the legacy draw runs again.
            if (_indirectTaken) { _extPendingResplit = true; return; }
            // A pass is running: recompute once it finishes.
            if (_sIdx >= 0) { _snowDirtyAgain = true; return; }
            _snowDirty = true;
        }

        /// <summary>
        /// While the indirect path owns the group, snow runs are built unsplit (cell 0).
        /// </summary>
        private float SnowCellSize => _indirectTaken ? 0f : CellSize;

        /// <summary>Set while the indirect path handles this group this frame.</summary>
        private bool _indirectTaken;

        /// <summary>An external looks change arrived while taken by the indirect path.</summary>
        private bool _extPendingResplit;

        /// <summary>A looks change that arrived mid-pass: the values are recomputed once the pass finishes.</summary>
        private bool _snowDirtyAgain;

        /// <summary>WetOverride.BakedDries as last seen by this group.</summary>
        private bool _wetSeen;

        internal bool LooksSettled() { return LooksSettledWhy() < 0; }

        /// <summary>Same check, returning the reason a group is held, or -1 when settled.</summary>
        internal int LooksSettledWhy()
        {
            if (!_indirectTaken) return 6; // not prepared for indirect this frame
            if (Matrices.Count == 0) return -1; // nothing to draw
            bool wetDry = WetOverride.BakedDries;
            if (wetDry != _wetSeen || SnowFeed.FieldActive != _fieldSeen)
                return 9; // wetness or field changed since the last pass
            if (wetDry && WetOverride.InsideGeneration != _insideGen)
                return 10; // new inside-wet generation
            if (!(SnowFeed.Active || wetDry || ExtCount > 0)) return -1; // neither snow nor wetting looks on
            if (_snowDirty) return 7; // snow values dirty
            if (_sIdx >= 0) return 8; // pass in flight
            // The indirect path needs unsplit runs. While the group is taken, SnowCellSize is 0,
            // so a later pass rebuilds them.
            if (_snowCell != 0f) return 11; // ranges still split by cell
            if (_snowRanges.Count <= 0) return 12; // no snow ranges yet
            return -1;
        }

        /// <summary>Claim this group for the indirect path this frame and bring its snow values
        /// up to date, as the legacy draw would.</summary>
        internal void PrepareLooksForIndirect()
        {
            // The group is claimed before EnsureSnow, so SnowCellSize already reads 0 for this
            // pass.
            _indirectTaken = true;
            int count = Matrices.Count;
            if (count == 0) return;
            bool wetDry = WetOverride.BakedDries;
            if (wetDry != _wetSeen) { _wetSeen = wetDry; _snowDirty = true; }
            bool fieldNow = SnowFeed.FieldActive;
            if (fieldNow != _fieldSeen) { _fieldSeen = fieldNow; _snowDirty = true; }
            if (wetDry && WetOverride.InsideGeneration != _insideGen)
            { _insideGen = WetOverride.InsideGeneration; _snowDirty = true; }
            bool amt = SnowFeed.Active || wetDry || ExtCount > 0;
            float cell = SnowCellSize;
            if (amt && cell != _snowCell && _sIdx < 0) _snowDirty = true;
            if (amt) EnsureSnow(count);
        }

        /// <summary>Per-instance look for the indirect path: x snow value, y wet factor, z shape look.</summary>
        internal Vector4 LookOf(int i)
        {
            Vector4 xy = LookXY(i);
            // A shape look fills z.
            if ((ShapeCount > 0 || EbmSnowStore.ShapeSourceOn) && i >= 0 && i < Identities.Count && i < Matrices.Count)
            {
                Matrix4x4 m = Matrices[i];
                xy.z = BelriNia.EasyBake.EbmSnowStore.ShapeLookZ(this, Identities[i], new Vector3(m.m03, m.m13, m.m23));
            }
            return xy;
        }

        private Vector4 LookXY(int i)
        {
            // An external look overrides everything below.
            if (ExtCount > 0 && i >= 0 && i < Identities.Count && EbmSnowStore.TryGet(Identities[i], out Vector2 l))
                return new Vector4(l.x, l.y, 0f, 0f);
            // Pieces held plain: no snow, wet as usual.
            if (i >= 0 && i < Identities.Count && BelriNia.EasyBake.EbmSnowStore.HoldPlain(Identities[i]))
                return new Vector4(0f, 1f, 0f, 0f);
            // No snow values for this instance: no snow, wet as usual.
            if (!AmountLooksActive || _instVals == null
                || _snowRangesCount != Matrices.Count || i < 0 || i >= _snowRangesCount)
                return new Vector4(0f, 1f, 0f, 0f);
            // While dryness is baked, covered instances read wet 0 and all others read 1.
            return new Vector4(_instVals[i], _wetSeen && i < _instCovered ? 0f : 1f, 0f, 0f);
        }

        /// <summary>Matrices of the other parts: each instance matrix times the part's offset from the first part.</summary>
        private void EnsurePartMatrices(InstancePart[] parts)
        {
            if (parts.Length < 2) return;
            // Rebuilt only after a change to Matrices or a change in the number of parts.
            if (!_partsDirty && _partMatrices != null && _partMatrices.Length == parts.Length) return;
            if (_partMatrices == null || _partMatrices.Length != parts.Length)
                _partMatrices = new List<Matrix4x4>[parts.Length];
            for (int p = 1; p < parts.Length; p++)
            {
                var list = _partMatrices[p];
                if (list == null)
                {
                    list = new List<Matrix4x4>(Matrices.Count);
                    _partMatrices[p] = list;
                }
                list.Clear();
                var fromFirst = parts[p].FromFirst;
                for (int i = 0; i < Matrices.Count; i++)
                    list.Add(Matrices[i] * fromFirst);
            }
            _partsDirty = false;
        }

        private bool _partsDirty = true;

        #region Snow bookkeeping

        // One property block and value array per snow run.
        private readonly List<MaterialPropertyBlock> _snowBlocks = new List<MaterialPropertyBlock>();
        private readonly List<float[]> _snowValues = new List<float[]>();
        private bool _snowDirty = true;

        // Sliced pass state: _sIdx is the next instance, -1 when no pass is running.
        private int _sCount;
        private int _sCovered;
        private int _sCalls;
        private float[] _sVal;
        private bool[] _sRoofed;
        private float _nextSnowDebug;

        #endregion

        private System.Collections.Generic.List<Matrix4x4>[] _partMatrices;
        internal bool IndirectWork;
        private float _nextFollow;
        private float[] _instVals;
        private int _instCovered;
        private bool _fieldSeen;
        private int _insideGen = -1;
        private int _snowGen;
        private readonly List<MaterialPropertyBlock> _cBlocks = new List<MaterialPropertyBlock>();
        private readonly List<float[]> _cVals = new List<float[]>();
        private Vector4[] _spheres;
        private int _spheresVer = -1;
        private InstanceCull.Job _cullJob;
        private bool _cullInFlight;
        private int[] _visIdx = new int[0];
        private int _visCount = -1;
        private int _visVer = -1;
        private int _visSnowGen = -1;
        private bool _visSnow;
        private Vector3 _visCamPos, _visCamFwd;
        private readonly List<Matrix4x4> _cM = new List<Matrix4x4>();
        private readonly List<(int start, int n)> _cRanges = new List<(int start, int n)>();
        private List<Matrix4x4>[] _cPart;
        private readonly List<(int start, int n)> _snowRanges = new List<(int start, int n)>();
        /// <summary>
        /// _sIdx is the next instance of a running pass, and -1 while none runs.
        /// </summary>
        private int _sIdx = -1;
        /// <summary>
        /// -1 means no snow runs have been built yet.
        /// </summary>
        private int _snowRangesCount = -1;
        private float _snowCell = -1f;
        private readonly List<Bounds> _snowBounds = new List<Bounds>();
        private bool _cSnow;
        private readonly List<(int start, int n)> _plainRanges = new List<(int start, int n)>();
        private readonly List<Bounds> _plainBounds = new List<Bounds>();
        private int _plainVer = -1;
        private float _plainCell = -1f;
    }
}
