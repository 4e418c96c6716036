/*
 * Adds an extra sky-depth pass, the rain mask, that draws indirect batches into the sky camera's
 * depth texture. It also samples that texture asynchronously and logs how many piece tops show up
 * in it. It builds and logs shadow caster censuses, keeps cached mesh and material liveness, and
 * manages the settled-walk work queue that replays only queued groups between full walks. It runs
 * the self-gate state machine, which moves baked groups and covered objects off the indirect path
 * when load is low and back when it rises. The flow is: full walks feed GateTake per group,
 * NoteFullWalkEnd closes the tally, and GateTick reads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BelriNia.EasyBake.Indirect.Coverage;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace BelriNia.EasyBake.Indirect;

internal static partial class EbmIndirect
{
        /// <summary>
        /// Records the sky-depth draws for one camera into tex by building a reused command buffer
        /// and executing it right away, not attaching it to the camera.
        /// </summary>
        private static void RecordSkyDepth(Camera cam, RenderTexture tex)
    {
        // Nothing is drawn unless the pass takes this camera, the texture exists, the indirect
        // path is active and the args buffer has been created.
        if (!SkyDepthTakes(cam) || tex == null || !Active || s_argsBuf == null)
            return;
        // s_skyFrame must match the current frame, so stale per-frame data from an earlier view is
        // never drawn; such calls are only counted as having no view.
        if (s_skyFrame != Time.frameCount)
        {
            w_skyNoView++;
            return;
        }

        // The buffer is created once and cleared on each use, so commands never build up across
        // frames.
        if (s_skyCb == null)
            s_skyCb = new CommandBuffer { name = "EBM sky depth (rain mask)" };
        CommandBuffer cb = s_skyCb;
        cb.Clear();

        cb.SetRenderTarget(tex);
        cb.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);
        // clip is the shader pass index: pass 0 when the target has its own depth buffer, pass 1
        // when it does not.
        int clip = tex.depth > 0 ? 0 : 1;

        int drawn = 0;
        // Batches on layers the camera does not render are skipped in both visibility modes below.
        int culled = cam.cullingMask;
        for (int i = 0; i < s_batches.Count; i++)
        {
            Batch b = s_batches[i];
            if (b.Count <= 0 || !HasMesh(b) || b.OtherProps == null)
                continue;
            // With the CPU visibility path on, a batch inside the visibility width also needs
            // its slot marked visible.
            if (s_skyCpu && ((culled & (1 << b.Layer)) == 0
                             || (i < s_skyW && !s_otherVis[i])))
                continue;
            // Without CPU visibility, only the layer test applies; per-instance culling is then
            // left to the indirect args.
            if (!s_skyCpu && (culled & (1 << b.Layer)) == 0)
                continue;
            // Batches whose material has no sky caster are skipped rather than drawn with their
            // own material.
            Material caster = SkyMat(b.Material);
            if (caster == null)
                continue;
            // The args offset is in bytes: record (6 * s_batchCap + i), which is batch i in the
            // seventh block of s_batchCap records, times ArgWords words of 4 bytes each.
            cb.DrawMeshInstancedIndirect(b.Mesh, b.SubMesh, caster, clip, s_argsBuf,
                (6 * s_batchCap + i) * ArgWords * 4, b.OtherProps);
            drawn++;
        }

        Graphics.ExecuteCommandBuffer(cb);
        w_skyRecords++;
        w_skyDraws += drawn;
    }
        /// <summary>
        /// Samples the sky-depth texture to check whether piece tops really appear in the rain
        /// mask. Logging runs every 30 s, a readback at most every 10 s, only with debug logging
        /// on, and never while a readback is still in flight.
        /// </summary>
        private static void SkyCensus(Camera cam, RenderTexture tex)
    {
        float now = Time.unscaledTime;
        if (now >= s_nextSkySay)
            SaySky(now);
        if (s_skyReading || now < s_nextSkyRead || tex == null || !EasyBakeLog.DebugOn())
            return;
        s_nextSkyRead = now + 10f;
        s_samples.Clear();
        Matrix4x4 w2c = cam.worldToCameraMatrix;

        // Sample the indirect instances in strides, then points on the combined meshes of the
        // baked zones that are actually drawing.
        if (Active && s_high > 0)
        {
            // Stride through the live instances; for example, if s_high / MaxNamedInstances is 4,
            // every fourth instance is tried, and the instance loop stops at 64 samples.
            int take = Mathf.Max(1, s_high / MaxNamedInstances);
            for (int k = 0; k < s_high && s_samples.Count < 64; k += take)
            {
                // s_instBatch holds a 1-based batch index, so 0 means no batch and values above
                // the batch count are out of range.
                uint h = s_instBatch[k];
                if (h == 0 || h > s_batches.Count)
                    continue;
                Batch b = s_batches[(int)h - 1];
                if ((cam.cullingMask & (1 << b.Layer)) == 0)
                    continue;
                AddSampleAt(cam, w2c, s_instPos[k].x, s_instPos[k].z, true);
            }
        }

        // Combined-mesh samples are capped at StatWords, counting only points that were actually
        // added.
        int combinedSeeded = 0;
        ZoneTracker.ForEachBakedZone((coord, bake, stale) =>
        {
            // The tier that is currently shown is sampled, so a zone on its far tier is checked
            // against its far batches.
            List<MeshBaker.BatchInstance> shown = bake.ShowingFarTier ? bake.FarBatches : bake.Batches;
            if (shown == null)
                return;
            for (int i = 0; i < shown.Count && combinedSeeded < StatWords; i++)
            {
                var mr = shown[i].Combined != null ? shown[i].Combined.GetComponent<MeshRenderer>() : null;
                if (mr == null || !mr.enabled || !shown[i].Combined.activeInHierarchy)
                    continue;
                Bounds b = mr.bounds;
                // Three points along the diagonal of the bounds rather than the centre alone.
                for (int c = 0; c < 3 && combinedSeeded < StatWords; c++)
                {
                    // c = 0 gives t = 0.5, c = 1 gives RxBias and c = 2 gives 0.75, as fractions
                    // from bounds.min to bounds.max in x and z.
                    float t = c == 1 ? RxBias : (c == 0 ? 0.5f : 0.75f);
                    if (AddSampleAt(cam, w2c,
                                    Mathf.Lerp(b.min.x, b.max.x, t),
                                    Mathf.Lerp(b.min.z, b.max.z, t), false))
                        combinedSeeded++;
                }
            }
        });

        if (s_samples.Count == 0)
            return;
        // The samples are copied into a separate list, so the callback reads a set that the next
        // census cannot change while the readback is pending.
        s_pendingSamples.Clear();
        s_pendingSamples.AddRange(s_samples);
        // This flag blocks any new census until the callback runs, including when the readback
        // reports an error.
        s_skyReading = true;
        AsyncGPUReadback.Request(tex, 0, TextureFormat.RFloat, req =>
        {
            s_skyReading = false;
            if (req.hasError)
                return;
            NativeArray<float> px = req.GetData<float>();
            int w = req.width, h = req.height;
            foreach (SkySample s in s_pendingSamples)
            {
                // UV is mapped to a clamped pixel and flattened row-major; for example, UV (0.5,
                // 0.25) on a 1024x512 readback gives x 512, y 128, index 128 * 1024 + 512.
                int x = Mathf.Clamp((int)(s.Uv.x * w), 0, w - 1);
                int y = Mathf.Clamp((int)(s.Uv.y * h), 0, h - 1);
                float depth = px[y * w + x];
                // A sample counts as present when the mask depth is no farther than the expected
                // depth plus PauseShare.
                bool present = depth <= s.Expect + PauseShare;
                if (s.Indirect)
                {
                    w_indSampled++;
                    if (present) w_indPresent++; else w_indMissing++;
                }
                else
                {
                    w_cmbSampled++;
                    if (present) w_cmbPresent++; else w_cmbMissing++;
                }
            }
        });
    }
    /// <summary>
    /// Finds the top of whatever lies under (x, z) by casting down from the camera's height. Only
    /// hits whose collider has a WearNTear parent become samples; other hits are tallied as over no
    /// piece.
    /// </summary>
    private static bool AddSampleAt(Camera cam, Matrix4x4 w2c, float x, float z, bool indirect)
    {
        // Cast down from camera height to find the piece top under the point.
        if (s_pieceRayMask == -1)
            s_pieceRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "terrain", "vehicle");
        // The ray starts at camera height and reaches 400 m down; its layer mask is also narrowed
        // to the camera's culling mask.
        Vector3 origin = new Vector3(x, cam.transform.position.y, z);
        if (!Physics.Raycast(origin, Vector3.down, out RaycastHit h, 400f,
                s_pieceRayMask & cam.cullingMask, QueryTriggerInteraction.Ignore))
            return false;
        Collider col = h.collider;
        if (col == null || col.GetComponentInParent<WearNTear>() == null)
        {
            w_skyNoPiece++;
            return false;
        }
        return AddSample(cam, w2c, h.point, indirect);
    }
    /// <summary>
    /// Adds a sample only when the point is in front of the camera and inside the viewport, keeping
    /// a margin of PauseShare on the low edges and 0.02 on the high edges.
    /// </summary>
    private static bool AddSample(Camera cam, Matrix4x4 w2c, Vector3 top, bool indirect)
    {
        Vector3 vp = cam.WorldToViewportPoint(top);
        if (vp.x < PauseShare || vp.x > 0.98f || vp.y < PauseShare || vp.y > 0.98f || vp.z <= 0f)
            return false;
        // The expected mask depth is the view distance of the top, scaled to hundreds of metres.
        Vector3 v = w2c.MultiplyPoint(top);
        // For example, a top 250 m from the camera gives an expected depth of 2.5.
        float expect = v.magnitude * 0.01f + 0f;
        s_samples.Add(new SkySample { Uv = new Vector2(vp.x, vp.y), Expect = expect, Indirect = indirect });
        return true;
    }
    /// <summary>
    /// Logs the 30 s sky tallies and resets them. The first call only schedules the next report,
    /// because s_nextSkySay is still 0, and an idle window writes no line.
    /// </summary>
    private static void SaySky(float now)
    {
        if (s_nextSkySay > 0f && EasyBakeLog.DebugOn()
            && (w_indSampled + w_cmbSampled + w_skyRecords + w_skyThrottled) > 0)
        {
            EasyBakeLog.Debug($"[SkyDepth] 30 s: rain mask samples at real piece tops (1.2.276): "
                + $"near EBM indirect instances {w_indSampled} ({w_indPresent} present, {w_indMissing} "
                + $"MISSING), on combined zone meshes {w_cmbSampled} ({w_cmbPresent} present, {w_cmbMissing} "
                + $"missing), {w_skyNoPiece} point(s) over no piece skipped; "
                + $"pass {(SkyDepthOn != null && SkyDepthOn.Value ? "on" : "off")}: {w_skyRecords} mask "
                + $"render(s) extended, {w_skyDraws} draw(s), {w_skyNoView} without a view; throttle "
                + $"{(SkyDepthThrottleOn != null && SkyDepthThrottleOn.Value ? "on" : "off")}: {w_skyThrottled} "
                + $"render(s) skipped");
        }
        // The counters are reset even when nothing was logged, so each report covers only its own
        // window.
        s_nextSkySay = now + 30f;
        w_indSampled = w_indPresent = w_indMissing = w_cmbSampled = w_cmbPresent = w_cmbMissing =
            w_skyNoPiece = w_skyThrottled = w_skyNoView = w_skyDraws = w_skyRecords = 0;
    }

    /// <summary>
    /// The caster key of a batch, cached: mergeable casters share a key per mesh, sub-mesh and
    /// cull, all others keep their shader and material in it.
    /// </summary>
    private static CasterKeyT CasterKey(Batch b)
    {
        // Cached per batch until ForgetCasterKeys, so the mergeable and per-material tallies count
        // each batch only once per census.
        if (s_casterKey.TryGetValue(b, out CasterKeyT key))
            return key;
        Material mat = b.Material;
        // Mergeable keys zero Shader and Material, so mergeable batches with the same mesh,
        // sub-mesh, alpha flag and cull mode produce equal keys; other batches keep cull at 0 and
        // stay apart through their ids.
        bool merge = mat != null && MergeableCaster(mat);
        key = new CasterKeyT
        {
            Mesh = b.Mesh != null ? b.Mesh.GetInstanceID() : 0,
            SubMesh = b.SubMesh,
            AlphaTest = mat != null && (mat.IsKeywordEnabled("EBM_ALPHATEST")
                                        || (mat.shader != null && mat.shader.name == "EBM/VegetationIndirect")),
            Shader = merge ? 0 : (mat != null && mat.shader != null ? mat.shader.GetInstanceID() : 0),
            Material = merge ? 0 : (mat != null ? mat.GetInstanceID() : 0),
            Cull = merge ? CullOf(mat) : 0
        };
        s_casterKey[b] = key;
        if (merge)
            c_mergeable++;
        else
            c_perMaterial++;
        return key;
    }

    /// <summary>
    /// A caster can merge only if it uses one of the four listed opaque shaders, has no alpha-test
    /// keyword, and has no nonzero _RippleDistance; a material without that property passes the
    /// ripple check.
    /// </summary>
    private static bool MergeableCaster(Material m)
    {
        var shader = m.shader;
        if (shader == null)
            return false;
        string name = shader.name;
        if (name != "EBM/Piece" && name != "EBM/StaticRockIndirect" && name != "EBM/StandardIndirect"
            && name != "EBM/StandardSpecularIndirect")
            return false;
        if (m.IsKeywordEnabled("EBM_ALPHATEST"))
            return false;
        if (m.HasProperty("_RippleDistance") && m.GetFloat("_RippleDistance") != 0f)
            return false;
        return true;
    }

    /// <summary>
    /// Builds per-cascade draw counts, key counts and pre-grouping counts from the recorded cascade
    /// flags, then logs them. It does nothing unless debug logging is on.
    /// </summary>
    private static void CensusCascades(int nb)
    {
        if (!EasyBakeLog.DebugOn())
            return;
        // The key cache is rebuilt on each census, so material changes since the last one are
        // picked up and the kind tallies start from zero.
        ForgetCasterKeys();
        int draws = 0;
        int keys = 0;
        int before = 0;
        for (int c = 0; c < s_cascadeCount; c++)
        {
            s_keyScratch.Clear();
            int cascDraws = 0;
            int cascBefore = 0;
            for (int i = 0; i < nb; i++)
            {
                // s_recCascade is a flat array of s_recCap entries per cascade, so cascade c's
                // flag for batch i sits at c * s_recCap + i.
                if (!s_recCascade[c * s_recCap + i])
                    continue;
                cascDraws++;
                cascBefore += GroupCascadeBefore(c, i);
                s_keyScratch.Add(CasterKey(s_batches[i]));
            }
            c_cascDraws[c] = cascDraws;
            // The scratch count after adding each recorded batch's key is the figure logged as
            // that cascade's merged draws.
            c_cascKeys[c] = s_keyScratch.Count;
            c_cascBefore[c] = cascBefore;
            draws += cascDraws;
            keys += s_keyScratch.Count;
            before += cascBefore;
        }
        c_casterDraws = draws;
        c_casterKeys = keys;
        c_casterBefore = before;
        SayShadowCensus();
    }

    /// <summary>
    /// Computes the same totals as the cascade census over the local light slots, without per-slot
    /// arrays, and logs nothing itself; SayShadowCensus reports the figures.
    /// </summary>
    private static void CensusSlots(int nb)
    {
        if (!EasyBakeLog.DebugOn())
            return;
        ForgetCasterKeys();
        int draws = 0;
        int keys = 0;
        int before = 0;
        for (int s = 0; s < s_slotCount; s++)
        {
            CasterSlot slot = s_slots[s];
            if (slot == null || slot.Rec == null)
                continue;
            s_keyScratch.Clear();
            // Bounded by both nb and the slot's own record length, because a slot's array can be
            // shorter than the current batch count.
            for (int i = 0; i < nb && i < slot.Rec.Length; i++)
            {
                if (!slot.Rec[i])
                    continue;
                draws++;
                before += GroupSlotBefore(slot, i);
                s_keyScratch.Add(CasterKey(s_batches[i]));
            }
            keys += s_keyScratch.Count;
        }
        c_slotDraws = draws;
        c_slotKeys = keys;
        c_slotBefore = before;
    }

    /// <summary>
    /// Logs at most once every 30 s. When merging is active it reports before-and-after draw
    /// counts; otherwise it reports what merging by key would save.
    /// </summary>
    private static void SayShadowCensus()
    {
        if (Time.unscaledTime < s_nextShadowCensus)
            return;
        s_nextShadowCensus = Time.unscaledTime + 30f;
        if (s_mergeActive)
        {
            var merged = new StringBuilder("[ShadowCensus] E9 merged casters ON (last recording): ");
            merged.Append(c_mergeGroups).Append(" caster group(s) of 2+ holding ").Append(c_mergeMembers)
                .Append(" batch(es); cascade caster draws before -> after ").Append(c_casterBefore)
                .Append(" -> ").Append(c_casterDraws).Append(" (");
            for (int c = 0; c < s_cascadeCount; c++)
                merged.Append(c > 0 ? ", " : "").Append("c").Append(c + 1).Append(' ')
                    .Append(c_cascBefore[c]).Append("->").Append(c_cascDraws[c]);
            merged.Append("); light slot draws ").Append(c_slotBefore).Append(" -> ").Append(c_slotDraws)
                .Append("; visible space used ").Append(s_visibleUsed).Append(" of stride ")
                .Append(s_visibleStride);
            EasyBakeLog.Debug(merged.ToString());
            return;
        }
        var census = new StringBuilder("[ShadowCensus] E9 merge (last recording): cascade caster draws ");
        census.Append(c_casterDraws).Append(" -> ").Append(c_casterKeys).Append(" merged (");
        for (int c = 0; c < s_cascadeCount; c++)
            census.Append(c > 0 ? ", " : "").Append("c").Append(c + 1).Append(' ')
                .Append(c_cascDraws[c]).Append("->").Append(c_cascKeys[c]);
        census.Append("); light slot draws ").Append(c_slotDraws).Append(" -> ").Append(c_slotKeys)
            .Append("; batches by caster kind: mergeable (opaque, no vertex motion) ").Append(c_mergeable)
            .Append(", per material (alpha-tested / ripple / wind) ").Append(c_perMaterial)
            .Append(". A merged draw = one caster material for all materials of that mesh; nothing merged yet (census only)");
        EasyBakeLog.Debug(census.ToString());
    }

    /// <summary>
    /// Must run before a census recomputes keys, or the kind tallies would keep counts from an
    /// earlier pass.
    /// </summary>
    private static void ForgetCasterKeys()
    {
        s_casterKey.Clear();
        c_mergeable = c_perMaterial = 0;
    }

    /// <summary>
    /// A missing config entry counts as on.
    /// </summary>
    private static bool FusedCellsOn =>
        BelriNiaPlugin.IndirectFusedCells == null ||
        BelriNiaPlugin.IndirectFusedCells.Value;

    /// <summary>
    /// Compacts the cells at most every 5 s once a drop asked for it.
    /// </summary>
    private static void MaybeCompactCells(bool dropped)
    {
        // A drop only marks compaction as due. If fused cells are off the flag stays set, and
        // compaction runs once they are turned on and 5 s have passed.
        if (dropped)
            s_compactDue = true;
        if (!s_compactDue || !FusedCellsOn)
            return;
        float now = Time.unscaledTime;
        if (now < s_compactNext)
            return;
        s_compactNext = now + 5f;
        s_compactDue = false;
        int before = s_cells.CellCount;
        s_cells.Compact();
        s_compacts++;
        if (EasyBakeLog.DebugOn())
            EasyBakeLog.Debug($"[Indirect] cells compacted: {before} -> {s_cells.CellCount} cell(s), " +
                $"batch width {s_cells.BatchCount}");
    }
    
    /// <summary>
    /// A missing config entry counts as on; when off, RefreshAlive leaves the cache invalid.
    /// </summary>
    private static bool CachedAliveOn =>
        BelriNiaPlugin.IndirectCachedAlive == null ||
        BelriNiaPlugin.IndirectCachedAlive.Value;

    /// <summary>
    /// Caches per batch whether its mesh and material are still alive, so the draw paths can
    /// skip the Unity null checks; any change bumps the empty stamp.
    /// </summary>
    private static void RefreshAlive()
    {
        // The cache is marked invalid first, so while it is off HasMesh and HasMaterial fall back
        // to live Unity null checks.
        s_aliveValid = false;
        if (!CachedAliveOn)
            return;
        for (int i = 0; i < s_batches.Count; i++)
        {
            Batch b = s_batches[i];
            // Empty batches are marked dead without bumping the stamp.
            if (b.Count <= 0)
            {
                b.MeshOk = false;
                b.MatOk = false;
                continue;
            }
            bool me = b.Mesh != null;
            bool mat = b.Material != null;
            // The stamp rises once per batch whose liveness flipped since the last refresh.
            if (me != b.MeshOk || mat != b.MatOk)
                s_emptyStamp++;
            b.MeshOk = me;
            b.MatOk = mat;
        }
        s_aliveValid = true;
    }

    /// <summary>
    /// BisectHides removes a batch regardless of the cache; after that, the cached flag is used
    /// only while the cache is valid.
    /// </summary>
    private static bool HasMesh(Batch b)
        => !BisectHides(b) && (!s_aliveValid ? b.Mesh != null : b.MeshOk);

    private static bool HasMaterial(Batch b)
        => s_aliveValid ? b.MatOk : b.Material != null;

    /// <summary>
    /// True while settled frames replay only the queued work groups instead of walking every
    /// group.
    /// </summary>
    internal static bool SettledOn
        => BelriNiaPlugin.IndirectSettledWalk != null
           && BelriNiaPlugin.IndirectSettledWalk.Value
           && LooksChangeDrivenOn;

    /// <summary>
    /// Asks for a walk over every group; with debug logging on, the callers are tallied and
    /// reported every 30 s.
    /// </summary>
    internal static void RequestFullWalk([CallerMemberName] string caller = "",
        [CallerFilePath] string file = "")
    {
        // Only the first request before the next walk starts is tallied, so repeated requests
        // within one pending walk count once.
        if (!s_walkAll)
        {
            s_walkRequests++;
            // The tally key is the calling file's name plus the calling member, for example
            // "EbmIndirect.GateTick".
            string who = $"{Path.GetFileNameWithoutExtension(file)}.{caller}";
            s_walkWhy.TryGetValue(who, out int n);
            s_walkWhy[who] = n + 1;
            float now = Time.unscaledTime;
            if (now >= s_walkNextSay)
            {
                // Reports are written only when a later request arrives after the 30 s mark; the
                // first window after start is skipped because s_walkNextSay is still 0.
                if (s_walkNextSay > 0f && EasyBakeLog.DebugOn())
                {
                    var why = new StringBuilder();
                    foreach (KeyValuePair<string, int> kv in s_walkWhy)
                        why.Append(why.Length > 0 ? ", " : "").Append(kv.Key).Append(' ').Append(kv.Value);
                    EasyBakeLog.Debug($"[Indirect] full group walks last 30 s: {s_walkRequests} ({why})");
                }
                s_walkNextSay = now + 30f;
                s_walkRequests = 0;
                s_walkWhy.Clear();
            }
        }
        s_walkAll = true;
    }

    /// <summary>
    /// Queues one group held on the indirect path for the next work replay.
    /// </summary>
    internal static void MarkGroupDirty(ZoneInstanceGroup group)
    {
        // The IndirectWork flag keeps a group from entering the queue twice, and groups not on the
        // indirect path are ignored.
        if (!SettledOn || group == null || group.IndirectWork || !s_groups.ContainsKey(group))
            return;
        group.IndirectWork = true;
        s_work.Add(group);
    }
    /// <summary>
    /// Queues one group for the next work replay.
    /// </summary>
    private static void EnqueueWork(ZoneInstanceGroup group)
    {
        // Unlike MarkGroupDirty, this does not check for null or membership in s_groups.
        if (!SettledOn || group.IndirectWork)
            return;
        group.IndirectWork = true;
        s_work.Add(group);
    }
    private static void ClearWork()
    {
        // Flags are reset before the list is emptied, so the same groups can be queued again
        // later.
        for (int i = 0; i < s_work.Count; i++)
            if (s_work[i] != null)
                s_work[i].IndirectWork = false;
        s_work.Clear();
    }
    /// <summary>
    /// Whether a global input of the caster materials (snow, wet, roof hiding, inside
    /// generation) changed since the last call.
    /// </summary>
    private static bool GlobalsChanged()
    {
        // Each call compares against the values seen last time; the very first call compares
        // against the fields' default values.
        bool snow = SnowFeed.Active, field = SnowFeed.FieldActive, wet = WetOverride.BakedDries;
        bool roof = InstancedDraw.RoofHidingActive;
        int inside = WetOverride.InsideGeneration;
        bool changed = snow != s_gSnow || field != s_gField || wet != s_gWet || roof != s_gRoof
                    || inside != s_gInside;
        s_gSnow = snow; s_gField = field; s_gWet = wet; s_gRoof = roof; s_gInside = inside;
        return changed;
    }
    /// <summary>
    /// Starts a settled frame that replays only the work set. False when the settled walk is
    /// off, a full walk was requested or a global changed; then the full walk runs.
    /// </summary>
    internal static bool BeginSettledFrame()
    {
        s_settledFrame = false;
        // With the settled walk off, every frame forces a full walk.
        if (!SettledOn)
        {
            s_walkAll = true;
            return false;
        }
        bool globals = GlobalsChanged();
        if (s_walkAll || globals)
        {
            // A full walk covers every group, so the queue and its flags are dropped here.
            s_walkAll = false;
            ClearWork();
            return false;
        }
        s_settledFrame = true;
        return true;
    }
    /// <summary>
    /// Keeps the taken and refused counts of the full walk and closes the gate's tally.
    /// </summary>
    internal static void NoteFullWalkEnd()
    {
        // Stored so WalkWork can restore the full walk's counts after a replay changes them.
        s_lastTaken = TakenGroups;
        s_lastRefused = RefusedGroups;
        GateWalkEnd();
    }
    /// <summary>
    /// Replays the queued groups through Take and compacts the list in place with the write index
    /// o. A group that failed its take also forces a full walk next frame.
    /// </summary>
    internal static void WalkWork()
    {
        // n is fixed before the loop, so groups appended during a take are not replayed this frame
        // but are kept.
        int n = s_work.Count;
        int o = 0;
        for (int i = 0; i < n; i++)
        {
            ZoneInstanceGroup g = s_work[i];
            if (!s_groups.ContainsKey(g))
            {
                g.IndirectWork = false;
                continue;
            }
            s_takeSettled = false;
            bool took = Take(g);
            if (!took)
                s_walkAll = true;
            // A group that was taken and settled leaves the list; all others stay queued.
            if (took && s_takeSettled)
                g.IndirectWork = false;
            else
                s_work[o++] = g;
        }
        // For example, queue [A, B] with A settled, B kept and C appended during B's take ends as
        // [B, C].
        for (int i = n; i < s_work.Count; i++) // groups queued by an in-flight take
            s_work[o++] = s_work[i];
        s_work.RemoveRange(o, s_work.Count - o);
        TakenGroups = s_lastTaken;    // the pass-edge view, not this replay's
        RefusedGroups = s_lastRefused;
    }

    /// <summary>
    /// A missing config entry counts as on.
    /// </summary>
    private static bool LocalSteadyOn =>
        BelriNiaPlugin.IndirectLocalSteady == null ||
        BelriNiaPlugin.IndirectLocalSteady.Value;

    /// <summary>
    /// The first instance of a batch: the cascades always relayout, the local lights only when
    /// the steady path is off.
    /// </summary>
    private static void NoteFirstInstance()
    {
        s_cascadesDirty = true;
        if (!LocalSteadyOn)
            s_localDirty = true;
    }

    /// <summary>
    /// One batch's instances moving in place. Off, all local lights relayout; on, the batch is
    /// recorded so only the slots holding it are affected.
    /// </summary>
    private static void NoteCasterMoved(Batch b)
    {
        // With steady on, s_localMoved can hold the same batch index more than once;
        // SlotHoldsMoved only needs one match.
        s_cascadesDirty = true;
        if (LocalSteadyOn)
            s_localMoved.Add(b.Index);
        else
            s_localDirty = true;
    }

    private static bool SlotHoldsMoved(CasterSlot s)
    {
        for (int i = 0; i < s_localMoved.Count; i++)
        {
            int b = s_localMoved[i];
            // Indices beyond the slot's record length count as not held.
            if (b < s.Rec.Length && s.Rec[b])
                return true;
        }
        return false;
    }

    /// <summary>
    /// The self-gate: when the total load falls to the stand-down mark, baked groups leave the
    /// indirect path and covered objects are released; they come back once the load reaches the
    /// come-back mark.
    /// </summary>
    private static bool GateKeyOn =>
        BelriNiaPlugin.IndirectSelfGate != null
        && BelriNiaPlugin.IndirectSelfGate.Value;
    /// <summary>
    /// 0 means no force; GateTick starts a stand-down on 1 and gives 2 as the reason for coming
    /// back.
    /// </summary>
    private static int GateForce =>
        BelriNiaPlugin.IndirectSelfGateForce == null
            ? 0 : BelriNiaPlugin.IndirectSelfGateForce.Value;
    private static float GateDownAt =>
        BelriNiaPlugin.IndirectSelfGateDownAt == null
            ? 0f : BelriNiaPlugin.IndirectSelfGateDownAt.Value;
    private static float GateUpAt =>
        BelriNiaPlugin.IndirectSelfGateUpAt == null
            ? 0f : BelriNiaPlugin.IndirectSelfGateUpAt.Value;
    /// <summary>
    /// Gate states: 0 on, 1 standing down, 2 stood down, 3 coming back; groups are held out in
    /// states 1 and 2.
    /// </summary>
    internal static bool GateHoldsOut => s_gate == 1 || s_gate == 2;

    private static long GateLoad()
        => s_gateBaked + CoveredObject.Live.Count + CoverageRegistry.Waiting;

    /// <summary>
    /// How one baked group is handled by the gate during a walk: false lets the normal take run.
    /// On state 3 a group not yet taken is deferred once the budget is spent; on state 1 a group
    /// on the indirect path is moved off, within the budget, and any other is refused.
    /// </summary>
    private static bool GateTake(ZoneInstanceGroup group, out bool result)
    {
        // Full walks add each group's instance count to the walk tally whatever the gate state;
        // settled frames do not, so the load reflects only complete walks.
        result = false;
        if (!s_settledFrame)
            s_gateBakedWalk += group.Matrices.Count; // the state transition reads the global tally
        if (s_gate == 0)
            return false;
        bool on = s_groups.TryGetValue(group, out GroupSlots sl);
        // Coming back: groups that are already on the path, previously refused, or seen on a
        // settled frame take normally. Others spend budget by instance count, at least 1; for
        // example, a budget of 100 with groups of 60, 60 and 10 admits the first two, driving it
        // to -20, and defers the third.
        if (s_gate == 3)
        {
            if (on || s_settledFrame || s_refused.ContainsKey(group))
                return false;
            if (s_gateBudget <= 0)
            {
                // Deferred to a later walk.
                RefusedGroups++;
                s_gateDeferred++;
                return true;
            }
            s_gateBudget -= Mathf.Max(1, group.Matrices.Count);
            return false;
        }
        // In states 1 and 2, groups off the path are refused; groups on it are dropped within
        // budget, and once the budget is spent they stay for a later walk.
        if (!on) { RefusedGroups++; return true; }
        if (s_settledFrame || s_gateBudget <= 0) return false;
        s_gateBudget -= Mathf.Max(1, group.Matrices.Count);
        Drop(group, sl);
        s_groups.Remove(group);
        IndirectLooks.Forget(group);
        RefusedGroups++;
        s_gateMovedGroups++;
        return true;
    }
    /// <summary>
    /// Closes a full walk: its tally of baked instances becomes the gate's load.
    /// </summary>
    private static void GateWalkEnd()
    {
        // Called from NoteFullWalkEnd; s_gateWalked tells GateTick that the load comes from a
        // finished walk.
        s_gateBaked = s_gateBakedWalk;
        s_gateBakedWalk = 0;
        s_gateWalked = true;
    }

    /// <summary>
    /// Drives the gate once per call. States 0 and 2 check the load every 2 s and decide whether to
    /// start a transition; states 1 and 3 move queued covered objects under a time budget and
    /// finish when their phase is done.
    /// </summary>
    private static void GateTick()
    {
        if (s_gate == 0 && !GateKeyOn) return;
        float now = Time.unscaledTime;
        if (s_gate == 0 || s_gate == 2)
        {
            if (now < s_gateNextCheck) return;
            s_gateNextCheck = now + 2f;
            long load = GateLoad();
            int force = GateForce;
            // The marks are used only when the down mark is positive and the up mark is above it.
            bool marks = GateDownAt > 0f && GateUpAt > GateDownAt;
            Player player = Player.m_localPlayer;
            bool settled = marks && s_gateWalked && load <= (long)GateDownAt
                           && player != null && !player.IsTeleporting();
            // Counts consecutive checks with the load at or under the down mark; any miss, force
            // or other state resets it to 0.
            s_gateUnder = s_gate == 0 && force == 0 && settled ? s_gateUnder + 1 : 0;
            // From state 0 a stand-down needs force 1 or five consecutive settled checks, about 8
            // to 10 s. In state 2 the gate stays down while the load is under the up mark, or
            // while force is 1.
            bool start = GateKeyOn && (force == 1
                                       || (force == 0 && marks && (s_gate == 0
                                           ? s_gateUnder >= 5 : load < (long)GateUpAt)));
            if (s_gate == 0 && start)
                GateBegin(1, load, force == 1 ? "forced" : "load at or under the stand-down mark");
            else if (s_gate == 2 && !start)
                GateBegin(3, load, force == 2 ? "forced" : !GateKeyOn ? "key off"
                                  : "load at or over the come-back mark");
            else if (EasyBakeLog.DebugOn() && now >= s_gateNextSay)
            {
                s_gateNextSay = now + 30f;
                EasyBakeLog.Debug($"[Indirect] self-gate: {(s_gate == 2 ? "stood down" : "on")}, load " +
                    $"{load} (baked instances {s_gateBaked} + covered objects "
                    + $"{CoveredObject.Live.Count} + waiting {CoverageRegistry.Waiting}), live " +
                    $"slots {s_live}; marks down {GateDownAt:0} / up {GateUpAt:0}, force {force}");
            }
            return;
        }
        // Moving the queued covered objects: the clock is read every 8 objects and the frame's
        // share stops after 2 ms.
        long t0 = Stopwatch.GetTimestamp() + (long)(2.0 * Stopwatch.Frequency / 1000.0);
        bool off = s_gate == 1;
        while (s_gateQueueAt < s_gateQueue.Count)
        {
            // The clock is read only when the index's low three bits are all set, so at most 7
            // objects can pass the 2 ms mark before it stops.
            if ((s_gateQueueAt & 7) == 7
                && Stopwatch.GetTimestamp() > t0)
                break;
            CoveredObject v = s_gateQueue[s_gateQueueAt];
            if (v != null) // skipped if it died meanwhile
            {
                // Exceptions from one object are logged and do not stop the queue; the object
                // still counts as moved.
                try { if (off) v.GateRelease(); else v.Refresh(); }
                catch (Exception ex) { EasyBakeLog.Debug($"[Indirect] self-gate: " +
                    $"{(off ? "release" : "cover")} of {v.Verdict?.Name} threw: {ex.Message}"); }
                s_gateMovedObjects++;
            }
            s_gateQueueAt++;
        }
        bool queueDone = s_gateQueueAt >= s_gateQueue.Count;
        // Standing down finishes when no group is left on the path; coming back finishes only
        // after a full walk with no deferred group.
        bool phaseDone = off ? s_groups.Count == 0 : s_gateWalked && s_gateDeferred == 0;
        if (queueDone && phaseDone)
        {
            s_gateQueue.Clear();
            s_gateQueueAt = 0;
            // State 1 settles into 2 and state 3 into 0.
            s_gate = off ? 2 : 0;
            s_gateNextCheck = now + 2f;
            // Stood down, no baked piece draws through EBM's piece shader; back on, they do again.
            EbmApi.SetPieceShaderActive(!off && EbmIndirectAssets.BundleShader("EBM/Piece") != null);
            EasyBakeLog.Info($"[Indirect] self-gate: {(off ? "stood down" : "back on")} in " +
                $"{now - s_gateStartedAt:0.0} s: {s_gateMovedGroups} baked group(s) and " +
                $"{s_gateMovedObjects} covered object(s) moved " +
                (off ? "to the instanced path / to Unity" : "back to the indirect path")
                + $"; load {GateLoad()}, live slots now {s_live}");
        }
        else
        {
            // The budget is refilled and another full walk requested on every tick until the phase
            // is done.
            s_gateBudget = off ? GateOutBudget : GateInBudget;
            s_gateDeferred = 0;
            s_gateWalked = false;
            RequestFullWalk();
        }
    }

    /// <summary>
    /// Starts state 1 or 3, resets its tallies and budget, queues covered objects and requests a
    /// full walk. Standing down queues only objects currently covering; coming back queues all live
    /// objects.
    /// </summary>
    private static void GateBegin(int state, long load, string why)
    {
        s_gate = state;
        s_gateStartedAt = Time.unscaledTime;
        s_gateMovedGroups = 0;
        s_gateMovedObjects = 0;
        s_gateDeferred = 0;
        s_gateWalked = false;
        s_gateBudget = state == 1 ? GateOutBudget : GateInBudget;
        s_gateQueue.Clear();
        s_gateQueueAt = 0;
        foreach (CoveredObject v in CoveredObject.Live)
            if (v != null && (state == 3 || v.IsCovering))
                s_gateQueue.Add(v);
        EasyBakeLog.Info($"[Indirect] self-gate: {(state == 1 ? "standing down" : "coming back")} " +
            $"({why}): load {load} (baked instances {s_gateBaked} + covered objects "
            + $"{CoveredObject.Live.Count} + waiting {CoverageRegistry.Waiting}), live slots " +
            $"{s_live}, {s_groups.Count} baked group(s) on the indirect path, " +
            $"{s_gateQueue.Count} covered object(s) queued; marks down {GateDownAt:0} " +
            $"/ up {GateUpAt:0}");
        RequestFullWalk();
    }
        /// <summary>
    /// Takes the caster command buffers off the sun and the lights once, when no instance is
    /// live.
    /// </summary>
    private static void GateZeroDetach()
    {
        // Runs once until GateReset clears the flag, so the detach and its log line happen only
        // once per zero-instance period.
        if (s_gateZeroDetached)
            return;
        s_gateZeroDetached = true;
        // Whether anything was attached is read before detaching; the log appears only if
        // something was actually taken off.
        bool was = s_cbLight != null || s_slotAttached > 0;
        DetachCascades();
        DetachLocal();
        if (was)
            EasyBakeLog.Debug("[Indirect] no instance is live: the caster command buffers were " +
                "taken off the sun and the lights (they come back with the first instance)");
    }
    /// <summary>
    /// Returns the gate to state 0 with all counters, queues and the detach flag cleared, so the
    /// next check starts from a clean tally.
    /// </summary>
    private static void GateReset()
    {
        s_gate = 0;
        s_gateUnder = 0;
        s_gateQueue.Clear();
        s_gateQueueAt = 0;
        s_gateBaked = 0;
        s_gateBakedWalk = 0;
        s_gateWalked = false;
        s_gateDeferred = 0;
        s_gateZeroDetached = false;
        s_gateNextCheck = 0f;
        // The gate no longer holds the groups out, so EBM's piece shader applies again while the path is on.
        EbmApi.SetPieceShaderActive(Active && EbmIndirectAssets.BundleShader("EBM/Piece") != null);
    }

    /// <summary>
    /// A missing config entry counts as off, unlike the other switches above that default to on.
    /// </summary>
    private static bool SyncCleanupOn =>
        BelriNiaPlugin.IndirectSyncCleanup != null
        && BelriNiaPlugin.IndirectSyncCleanup.Value;
}
