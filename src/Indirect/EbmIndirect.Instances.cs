using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Profiling;
using Overrides = BelriNia.EasyBake.Indirect;

namespace BelriNia.EasyBake.Indirect
{
    /// <summary>
    /// The indirect path, at instance scope: a registry of every live
    /// ZoneInstanceGroup, one shared buffer of per-instance matrices, one
    /// MaterialPropertyBlock pair per batch, and each batch's own bounds,
    /// assembled from the matrices rather than read anywhere.
    /// </summary>
    internal static partial class EbmIndirect
    {
        /// <summary>
        /// Whether this group's looks are on indirect buffers, allocating its slots on
        /// the way. False means BatchRenderer still owns it, and nothing was submitted.
        /// </summary>
        internal static bool Take(ZoneInstanceGroup group)
        {
            if (GateTake(group, out bool gateTook))
            {
                return gateTook;
            }

            if (!s_groups.TryGetValue(group, out GroupSlots reg))
            {
                // A group refused on its current version stays refused until that
                // version changes: no re-examination every frame.
                if (s_refused.TryGetValue(group, out var refVer) && refVer.Item1 == group.Version)
                {
                    // The second value is a frame stamp so EndFrame can tell which
                    // refused groups have left.
                    s_refused[group] = (refVer.Item1, s_frame);
                    RefusedGroups++;
                    return false;
                }

                string why = Refusal(group);
                if (why != null)
                {
                    s_refused[group] = (group.Version, s_frame);
                    RefusedGroups++;
                    Count(why);
                    return false;
                }

                // A refusal from an older version no longer applies once the group qualifies.
                s_refused.Remove(group);
                reg = new GroupSlots();
                s_groups[group] = reg;
            }
            else if (group.IndirectNeedsLegacy(out string staleWhy))
            {
                // The entry is dropped for good, not re-checked each frame.
                Drop(group, reg);
                s_groups.Remove(group);
                // The looks entry goes with the slots, so a later registration of the same group
                // starts without stale state.
                Overrides.IndirectLooks.Forget(group);
                RefusedGroups++;
                Count(staleWhy);
                return false;
            }

            reg.Seen = s_frame;

            if (reg.Stage != null || (reg.Version == -1 && StagedSyncOn)) // new or mutated: build the match aside or stage tail growth, run the fallback now
            {
                if (StageTake(group, reg))
                {
                    return false;
                }
                // A stage that could not start falls through to the direct resync.
            }

            if (LooksChangeDrivenOn)
            {
                // Each code indexes s_looksWhy. The order sets precedence: a version change is
                // counted as 0 even if other stamps also differ.
                int why = reg.Version != group.Version ? 0
                    : reg.LkVersion != group.Version ? 1
                    : reg.LkGen != group.SnowGeneration ? 2
                    : (reg.LkExt != group.ExtGen || reg.LkShape != group.ShapeGen) ? 3
                    : reg.LkActive != group.LooksActive ? 4
                    : reg.LkSlots != reg.Slots.Count ? 5
                    : group.LooksSettledWhy(); // -1 settled, otherwise the unsettled cause
                // Every stamp matches and the group reports itself settled. Last frame's per-slot
                // looks stand, so the write is skipped but the group still counts as taken.
                if (why < 0)
                {
                    s_looksSkipped++;
                    TakenGroups++;
                    s_takeSettled = true;
                    return true;
                }
                s_looksWhy[why]++;
            }

            // Finish pending look work before the per-slot write.
            var t0 = InstancedDraw.SubT();
            group.PrepareLooksForIndirect();
            InstancedDraw.SubAcc(2, t0);

            // The slot lists are rebuilt only on a version change. Otherwise the existing slots
            // are written in place.
            if (reg.Version != group.Version)
            {
                var tph = PhT();
                SyncTimed(group, reg);
                PhAcc(12, tph);
            }

            // Every instance, every frame, reading the part's own current values.
            var t3 = InstancedDraw.SubT();
            Overrides.IndirectLooks.WriteGroup(group, reg.Slots, reg.SlotInstance);
            InstancedDraw.SubAcc(3, t3);
            // These stamps are recorded only after the per-slot write. The change-driven check
            // above then compares against what the buffers actually hold.
            reg.LkVersion = group.Version;
            reg.LkGen = group.SnowGeneration;
            reg.LkExt = group.ExtGen;
            reg.LkShape = group.ShapeGen;
            reg.LkActive = group.LooksActive;
            reg.LkSlots = reg.Slots.Count;

            EnqueueWork(group);
            TakenGroups++;
            return true;
        }

        /// <returns>null when this group qualifies, otherwise the refusal</returns>
        private static string Refusal(ZoneInstanceGroup group)
        {
            if (group.IndirectNeedsLegacy(out string notSupported))
            {
                return notSupported;
            }

            LodPart[] lods = group.Definition?.LodParts;
            if (lods != null)
            {
                foreach (LodPart lp in lods)
                {
                    // A LOD group is checked only for materials and variants. Its meshes are not
                    // checked here, unlike the per-part path.
                    if (lp.RenderParams.material == null || EbmIndirectAssets.VariantFor(lp.RenderParams.material) == null)
                    {
                        return "no procedural variant for shader '" + (lp.RenderParams.material != null && lp.RenderParams.material.shader != null ? lp.RenderParams.material.shader.name : "?") + "'";
                    }
                }
                return null;
            }

            InstancePart[] parts = group.Definition?.Parts;
            if (parts == null || parts.Length == 0)
            {
                return "no parts";
            }

            foreach (InstancePart part in parts)
            {
                Material m = part.RenderParams.material;
                if (m == null || part.NearMesh == null)
                {
                    return "a part has no mesh or material";
                }

                if (EbmIndirectAssets.VariantFor(m) == null)
                {
                    return "no procedural variant for shader '" + (m.shader != null ? m.shader.name : "?") + "'";
                }
            }
            return null;
        }

        private static void Count(string why)
        {
            // A missing reason reads as 0, so the first occurrence counts as 1.
            s_refusedWhy.TryGetValue(why, out int n);
            s_refusedWhy[why] = n + 1;
        }

        private static void Sync(ZoneInstanceGroup group, GroupSlots reg)
        {
            reg.Version = group.Version;
            // The group context is the instance count and the first instance's position, or the
            // origin when the group is empty.
            SetGroupContext(group.Matrices.Count, group.Matrices.Count > 0 ? (Vector3)group.Matrices[0].GetColumn(3) : Vector3.zero);

            reg.Slots.Clear();
            reg.SlotInstance.Clear();
            s_slotListRebuilds++;

            if (SyncCleanupOn)
            {
                PresizeSlotLists(group, reg);
            }

            int lane = 0;

            // A group that renders as LOD meshes does not go through Definition.Parts:
            // each LodPart is its own lane.
            LodPart[] lods = group.Definition.LodParts;
            if (lods != null)
            {
                List<Matrix4x4> src = group.Matrices;
                foreach (LodPart lp in lods)
                {
                    RenderParams rp = lp.RenderParams;

                    // A level without a size gets the full range: start at float.MaxValue,
                    // end at zero.
                    bool covered = lp.Size > 0f;
                    // An uncovered level is keyed with the full range (MaxValue to 0), so it
                    // shares a batch with other range-less levels of the same mesh and material.
                    Batch batch = covered
                        ? BatchOf(lp.Mesh, lp.SubMesh, EbmIndirectAssets.VariantFor(rp.material), rp.shadowCastingMode, rp.receiveShadows, rp.layer, rp.renderingLayerMask, lp.Start, lp.End, lp.Last)
                        : BatchOf(lp.Mesh, lp.SubMesh, EbmIndirectAssets.VariantFor(rp.material), rp.shadowCastingMode, rp.receiveShadows, rp.layer, rp.renderingLayerMask, float.MaxValue, 0f, lp.Last);

                    SyncLane(reg, lane++, batch, src, lp, Vector4.zero, covered ? lp.Start : float.MaxValue, covered ? lp.End : 0f);
                }
                s_lodPartGroups++;
            }
            else
            {
                // Per part: a part may itself carry LOD meshes, one lane per level.
                InstancePart[] parts = group.Definition.Parts;
                for (int pi = 0; pi < parts.Length; pi++)
                {
                    InstancePart part = parts[pi];
                    List<Matrix4x4> src = group.MatricesForPart(pi);
                    // Per-level meshes apply only when the meshes, the heights and a positive size
                    // are all present. Otherwise the part has a single lane using NearMesh.
                    int levels = part.LodMeshes != null && part.LodMeshes.Length != 0 && part.LodHeights != null && part.LodSize > 0f ? part.LodMeshes.Length : 1;
                    for (int level = 0; level < levels; level++)
                    {
                        Mesh mesh = levels == 1 ? part.NearMesh : part.LodMeshes[level];
                        if (mesh == null)
                        {
                            // A missing level mesh takes no lane, so the lane indices stay dense.
                            continue;
                        }

                        Batch batch = BatchFor(part, mesh, level, levels, out Vector4 lod, out float lodStart, out float lodEnd);
                        SyncLane(reg, lane++, batch, src, null, lod, lodStart, lodEnd);
                    }
                }
            }

            // Lanes past the new count (a LOD tail that disappeared): their slots go too.
            for (int i = lane; i < reg.Lanes.Count; i++)
            {
                foreach (int slot in reg.Lanes[i].Slots)
                {
                    RemoveInstance(slot);
                }
            }
            // Lane indices are dense from 0, so everything from the new count up belonged to the
            // previous sync and was freed above.
            if (reg.Lanes.Count > lane)
            {
                reg.Lanes.RemoveRange(lane, reg.Lanes.Count - lane);
            }

            // Said once, after the resync that followed a drop.
            if (group.DropNote != null)
            {
                EasyBakeLog.Debug($"[Bake] after the drop ({group.DropNote}): group has {group.Matrices.Count} instance(s); " +
                    $"{reg.Lanes.Count} lane(s), slots {string.Join("/", reg.Lanes.Select(l => l.Slots.Count.ToString()).ToArray())}, " +
                    $"batches {string.Join(", ", reg.Lanes.Select(l => (l.Batch.Mesh != null ? l.Batch.Mesh.name : "?") + " x" + l.Batch.Count).ToArray())}");
                // Clearing the note makes the message appear only once per drop.
                group.DropNote = null;
            }
        }

        /// <summary>
        /// One lane's instances, in place: what reads the same as last pass stays
        /// at its slot, what left gives its slot back, what is new gets one.
        /// </summary>
        private static void SyncLane(GroupSlots reg, int lane, Batch batch, List<Matrix4x4> src, LodPart lp, Vector4 bakedLod, float lodStart, float lodEnd)
        {
            // Lanes are filled in increasing order by the callers, so the index here is never past
            // Count. When it equals Count, a new lane is appended.
            if (lane == reg.Lanes.Count)
            {
                reg.Lanes.Add(new Lane { Batch = batch });
            }
            Lane l = reg.Lanes[lane];
            // The ranges are refreshed even when the batch is reused. Instances added in this pass
            // take these values.
            l.Lod = bakedLod;
            l.Start = lodStart;
            l.End = lodEnd;

            // A different batch at this lane: start the lane over rather than keep
            // slots whose bounds belong to the old mesh.
            if (!ReferenceEquals(l.Batch, batch))
            {
                foreach (int slot in l.Slots)
                {
                    RemoveInstance(slot);
                }
                l.Slots.Clear();
                l.Mats.Clear();
                l.Batch = batch;
            }

            if (SyncCleanupOn)
            {
                SyncLaneClean(reg, l, batch, src, lp, bakedLod, lodStart, lodEnd);
                return;
            }

            // Match old slots to the new matrices as a multiset: a Matrix4x4 key
            // makes identical instances interchangeable, so the overlap keeps its slots.
            s_syncHead.Clear();
            s_syncNext.Clear();
            for (int i = 0; i < l.Mats.Count; i++)
            {
                // The old matrices become a multiset. s_syncHead maps each matrix to its latest
                // index, and s_syncNext chains back to the earlier index with the same matrix. For
                // Mats [A, B, A], head[A] is 2, next[2] is 0 and next[0] is -1.
                s_syncNext.Add(s_syncHead.TryGetValue(l.Mats[i], out int head) ? head : -1);
                s_syncHead[l.Mats[i]] = i;
            }
            // This reuses a shared static list, so SyncLane must not run nested.
            List<int> oldSlots = s_syncOldSlots;
            oldSlots.Clear();
            oldSlots.AddRange(l.Slots);
            l.Mats.Clear();
            l.Slots.Clear();

            for (int i = 0; i < src.Count; i++)
            {
                Matrix4x4 m = src[i];

                int slot;
                if (s_syncHead.TryGetValue(m, out int stack))
                {
                    slot = oldSlots[stack];
                    // Marking the old slot -1 means it has been claimed, so the loop at the end
                    // frees only old slots that nothing matched.
                    oldSlots[stack] = -1;

                    int next = s_syncNext[stack];
                    if (next < 0)
                    {
                        s_syncHead.Remove(m);
                    }
                    else
                    {
                        // The next duplicate of this matrix is now first in line to be reused.
                        s_syncHead[m] = next;
                    }
                }
                else if (lp != null)
                {
                    Vector4 rel = Vector4.zero;
                    if (lp.Size > 0f)
                    {
                        Vector3 wc = m.MultiplyPoint3x4(lp.RefFirst);
                        rel = new Vector4(wc.x, wc.y, wc.z, lp.Size);
                    }
                    // A LOD-part instance is drawn with its level's offset applied. Its sphere
                    // center is RefFirst carried into world space.
                    slot = AddInstance(batch, m * lp.FromFirst, rel, lodStart, lodEnd);
                }
                else
                {
                    slot = batch.LodPerInstance
                        ? AddInstance(batch, m, LodWorld(bakedLod, m), lodStart, lodEnd)
                        : AddInstance(batch, m, BakedLod(batch, m));
                }

                l.Mats.Add(m);
                l.Slots.Add(slot);

                reg.Slots.Add(slot);
                // SlotInstance runs parallel to Slots and records the source index, so WriteGroup
                // can read each slot's own instance values.
                reg.SlotInstance.Add(i);
            }

            foreach (int slot in oldSlots)
            {
                if (slot >= 0)
                {
                    RemoveInstance(slot);
                }
            }
        }

        private static void Drop(ZoneInstanceGroup group, GroupSlots reg)
        {
            if (reg.Stage != null)
            {
                CancelStage(reg);
            }

            foreach (Lane l in reg.Lanes)
            {
                foreach (int slot in l.Slots)
                {
                    RemoveInstance(slot);
                }
            }
            reg.Lanes.Clear();
            reg.Slots.Clear();
            reg.SlotInstance.Clear();
            // Version -1 forces the next Take to resync or stage this group from scratch.
            reg.Version = -1;
        }

        /// <summary>
        /// The per-part case: the part's LOD sphere rides along per instance, so only
        /// the level's range differs between its batches.
        /// </summary>
        private static Batch BatchFor(InstancePart part, Mesh mesh, int level, int levels, out Vector4 lodOut, out float startOut, out float endOut)
        {
            RenderParams rp = part.RenderParams;
            Material variant = EbmIndirectAssets.VariantFor(rp.material);

            Vector4 lod = Vector4.zero;
            float lodStart = float.MaxValue, lodEnd = 0f;
            if (part.LodHeights is { Length: > 0 } && part.LodSize > 0f)
            {
                float[] heights = part.LodHeights;
                Vector3 c = part.NearMesh.bounds.center;
                lod = new Vector4(c.x, c.y, c.z, part.LodSize);

                // Level 0 starts unbounded; each level ends at its own height, the last
                // one at zero when the heights outnumber the levels.
                lodStart = level == 0 ? float.MaxValue : heights[level - 1];
                // Take heights [0.6, 0.3, 0.1] with 3 levels. Level 0 runs from MaxValue to 0.6,
                // level 1 from 0.6 to 0.3, and level 2 ends at 0.1. With four heights and 3
                // levels, the last level instead ends at 0 and never drops out.
                lodEnd = level < levels - 1 ? heights[level] : heights.Length > levels ? 0f : heights[Mathf.Min(level, heights.Length - 1)];
            }

            Batch batch = BatchOf(mesh, part.SubMesh, variant, rp.shadowCastingMode, rp.receiveShadows, rp.layer, rp.renderingLayerMask, lodStart, lodEnd, level == levels - 1);
            batch.Lod = lod;
            lodOut = lod;
            startOut = lodStart;
            endOut = lodEnd;
            return batch;
        }

        private static bool HasCasterPass(Material m)
        {
            if (!s_hasCaster.TryGetValue(m, out bool caster))
            {
                // FindPass is called once per material, and the result is cached in s_hasCaster.
                caster = m.FindPass("ShadowCaster") >= 0;
                s_hasCaster[m] = caster;
            }
            return caster;
        }

        internal static Batch BatchOf(Mesh mesh, int subMesh, Material variant, ShadowCastingMode shadows, bool receive, int layer, uint renderingLayerMask, float start, float end, bool lodLast = false)
        {
            // A variant without a ShadowCaster pass must cast none.
            if (shadows != ShadowCastingMode.Off && variant != null && !HasCasterPass(variant))
            {
                shadows = ShadowCastingMode.Off;
            }

            // Levels merge across meshes only when they share one range; with
            // per-instance ranges the range leaves the key.
            bool perInstance = LodPerInstanceOn;
            // With per-instance ranges, both range fields are -1 in the key. Batches then merge
            // across ranges, because each instance carries its own range.
            var key = (mesh, subMesh, variant, shadows, receive, layer, renderingLayerMask, (perInstance ? -1f : start, perInstance ? -1f : end));
            if (s_byKey.TryGetValue(key, out Batch batch))
            {
                // LodLast only ever turns on for a shared batch. Once any caller marks it as the
                // last level, it stays that way.
                if (lodLast) batch.LodLast = true;
                return batch;
            }

            // Index equals the batch's position in s_batches. The stored batch value (Index + 1)
            // depends on that to find the batch again.
            batch = new Batch
            {
                Index = s_batches.Count,
                Mesh = mesh,
                SubMesh = subMesh,
                Material = variant,
                Shadows = shadows,
                ReceiveShadows = receive,
                Layer = layer,
                RenderingLayerMask = renderingLayerMask,
                LocalBounds = mesh.GetSubMesh(Mathf.Clamp(subMesh, 0, mesh.subMeshCount - 1)).bounds,
                CameraProps = new MaterialPropertyBlock(),
                ShadowProps = new MaterialPropertyBlock(),
                StartHeight = perInstance ? float.MaxValue : start,
                EndHeight = perInstance ? 0f : end,
                LodPerInstance = perInstance,
                LodLast = lodLast,
            };
            // A sub-mesh whose bounds are zero-sized falls back to the whole mesh's bounds.
            // Without this, culling would see a point.
            if (batch.LocalBounds.size == Vector3.zero)
            {
                batch.LocalBounds = mesh.bounds;
            }

            s_byKey[key] = batch;
            s_batches.Add(batch);
            // Name this variant for shader warming.
            EbmShaderWarm.NoteBatch(variant);
            MeshFullQueue(mesh);
            RequestPlace(batch);
            return batch;
        }

        private static Vector4 BakedLod(Batch b, Matrix4x4 m)
        {
            // A zero sphere size means no LOD sphere, so the instance is stored with a zero
            // vector.
            if (b.Lod.w <= 0f)
            {
                return Vector4.zero;
            }
            Vector3 c = m.MultiplyPoint3x4(new Vector3(b.Lod.x, b.Lod.y, b.Lod.z));
            return new Vector4(c.x, c.y, c.z, b.Lod.w);
        }

        /// <summary>
        /// Toggle, default off: carry the LOD transition range per instance
        /// (packed as two halves in the LOD vector's w) instead of one shared
        /// range per batch.
        /// </summary>
        internal static bool LodPerInstanceOn =>
            BelriNiaPlugin.IndirectLodPerInstance != null
            && BelriNiaPlugin.IndirectLodPerInstance.Value;

        private static Vector4 LodWorld(Vector4 lod, Matrix4x4 m)
        {
            if (lod.w <= 0f)
            {
                return Vector4.zero;
            }
            Vector3 c = m.MultiplyPoint3x4(new Vector3(lod.x, lod.y, lod.z));
            return new Vector4(c.x, c.y, c.z, lod.w);
        }

        /// <summary>
        /// The range turned into distances for this instance's own sphere: an
        /// open start gives zero, a zero end gives the half-float maximum.
        /// </summary>
        private static void LodDistances(Vector4 lodWorld, float start, float end, out float startDist, out float endDist)
        {
            startDist = 0f;
            endDist = 0f;
            if (lodWorld.w <= 0f)
            {
                return;
            }
            // A distance is the sphere size divided by the screen-height threshold. With size 4
            // and start 0.25 the start distance is 16. An open start (MaxValue) or a zero start
            // gives 0.
            startDist = start > 0f && start < float.MaxValue ? lodWorld.w / start : 0f;
            // A zero end means the level never ends, so it gets the half-float maximum. With size
            // 4 and end 0.5 the end distance is 8. The 0.001 floor keeps a very large end height
            // from collapsing the distance to zero.
            endDist = end > 0f ? Mathf.Max(lodWorld.w / end, 0.001f) : 65504f;
        }

        /// <summary>Both distances as halves in w, start low and end high.</summary>
        private static Vector4 PackLod(Vector4 lodWorld, float startDist, float endDist)
        {
            if (lodWorld.w <= 0f)
            {
                return Vector4.zero;
            }
            // The low 16 bits hold the start distance as a half and the high 16 bits hold the end
            // distance. With start 2 and end 10 the halves are 0x4000 and 0x4900, so the packed
            // value is 0x49004000. Clamping to 65504 keeps each half finite.
            int packed = Mathf.FloatToHalf(Mathf.Min(startDist, 65504f)) | Mathf.FloatToHalf(Mathf.Min(endDist, 65504f)) << 16;
            var bits = new IntFloat { I = packed };
            return new Vector4(lodWorld.x, lodWorld.y, lodWorld.z, bits.F);
        }

        internal static int AddInstance(Batch batch, Matrix4x4 m, Vector4 lodWorld) =>
            AddInstance(batch, m, lodWorld, batch.StartHeight, batch.EndHeight);

        internal static int AddInstance(Batch batch, Matrix4x4 m, Vector4 lodWorld, float lodStart, float lodEnd)
        {
            long pt = StBegin();
            // A broken matrix still takes a slot. The group's slot list must stay one-to-one with
            // its instances.
            AddsWaiting++;
            int slot = AllocSlot();
            StMark(0, ref pt);
            bool bad = BadInstance(batch, m);
            StMark(1, ref pt);
            if (bad)
            {
                // A broken value stays in the count and draws culled: removing it
                // here would split the group's slots from its renderers.
                s_inst[slot] = default(GpuInstance);
                // The stored batch is the index plus one, so 0 always means a free slot. Batch 0
                // is stored as 1, and RemoveInstance and MoveInstance subtract one before indexing
                // s_batches.
                s_instBatch[slot] = unchecked((uint)batch.Index + 1);
                s_instPos[slot] = Vector3.zero;
                s_instLod[slot] = Vector4.zero;

                s_live++;
                s_addsWindow++;
                batch.Count++;
                // Outgrowing the placed capacity asks for the batch to be placed again.
                if (batch.Count > batch.Capacity)
                {
                    RequestPlace(batch);
                }
                if (batch.Count == 1)
                {
                    NoteFirstInstance();
                }
                MarkDirty(slot);
                return slot;
            }
            // Only three rows of each matrix are kept. The fourth row of an affine transform is
            // constant.
            Matrix4x4 inv = m.inverse;
            NoteMatrix(m, inv);
            NoteScale(batch, m);
            StMark(2, ref pt);

            s_inst[slot] = new GpuInstance
            {
                O0 = m.GetRow(0),
                O1 = m.GetRow(1),
                O2 = m.GetRow(2),
                W0 = inv.GetRow(0),
                W1 = inv.GetRow(1),
                W2 = inv.GetRow(2),
            };
            s_instBatch[slot] = unchecked((uint)batch.Index + 1);
            s_instPos[slot] = m.GetColumn(3);

            float cellEnd, cellStart;
            if (batch.LodPerInstance)
            {
                LodDistances(lodWorld, lodStart, lodEnd, out cellStart, out float endDist);
                s_instLod[slot] = PackLod(lodWorld, cellStart, endDist);
                // An end distance at the 65504 cap means "no end". The cells get 0 for that, the
                // same as a batch without an end height.
                cellEnd = lodWorld.w > 0f && endDist < 65504f ? endDist : 0f;
            }
            else
            {
                s_instLod[slot] = lodWorld;
                // This uses the same size-over-height rule as LodDistances, but with the batch's
                // shared end height. Either a zero end height or no sphere gives 0.
                cellEnd = batch.EndHeight > 0f && lodWorld.w > 0f ? lodWorld.w / batch.EndHeight : 0f;
                cellStart = LodStartDistance(batch, lodWorld);
            }

            s_live++;
            s_addsWindow++;
            batch.Count++;
            if (batch.Count > batch.Capacity)
            {
                RequestPlace(batch);
            }
            if (batch.Count == 1)
            {
                NoteFirstInstance();
            }

            StMark(3, ref pt);
            Bounds worldBounds = TransformBounds(batch.LocalBounds, m);
            // The first instance sets the bounds directly. Encapsulating into the default bounds
            // would drag in the origin.
            if (!batch.WorldSet)
            {
                batch.World = worldBounds;
                batch.WorldSet = true;
            }
            else
            {
                batch.World.Encapsulate(worldBounds);
            }

            s_phEpoch++;
            StMark(4, ref pt);

            s_cells.Add(batch.Index, s_instPos[slot], worldBounds.min, worldBounds.max, cellEnd, cellStart);
            StMark(5, ref pt);
            MarkDirty(slot);
            return slot;
        }

        internal static void RemoveInstance(int slot)
        {
            // Out-of-range and already-free slots are ignored, so removing a slot twice leaves the
            // counts unchanged.
            if (slot < 0 || slot >= s_high)
            {
                return;
            }

            uint stored = s_instBatch[slot];
            if (stored == 0 || stored > (uint)s_batches.Count)
            {
                return;
            }

            s_batches[(int)stored - 1].Count--;

            // Only a slot that was filed in the cells is removed from them: a slot
            // whose AddInstance rejected the matrix never entered.
            if (s_inst[slot].O0 != Vector4.zero || s_inst[slot].O1 != Vector4.zero || s_inst[slot].O2 != Vector4.zero)
                s_cells.Remove((int)stored - 1, s_instPos[slot]);
            s_instBatch[slot] = 0;
            s_slotMutations++;
            s_live--;
            s_removesWindow++;
            RemovesWaiting++;
            // The slot is reused by a later AllocSlot. Only a free run at the very top shrinks
            // s_high.
            s_free.Push(slot);

            // A hole at the very top shortens the range; an interior hole stays.
            if (CompactOn && slot == s_high - 1)
            {
                // Trimming stops at the first occupied or staged slot, so a staged slot stays
                // inside the range.
                while (s_high > 0 && s_instBatch[s_high - 1] == 0 && !IsStaged(s_high - 1))
                {
                    s_high--;
                }
            }

            // The looks data is cleared with the slot, so a reused slot starts without the
            // previous instance's values.
            Overrides.IndirectLooks.Clear(slot);
            MarkDirty(slot);
        }

        private static float LodStartDistance(Batch b, Vector4 lodWorld)
        {
            if (b.StartHeight > 0f && b.StartHeight < float.MaxValue && lodWorld.w > 0f)
            {
                return lodWorld.w / b.StartHeight;
            }
            return 0f;
        }

        private static float LodEndDistance(Batch b, Matrix4x4 m)
        {
            if (b.Lod.w <= 0f || b.EndHeight <= 0f)
            {
                return 0f;
            }
            return b.Lod.w / b.EndHeight;
        }

        /// <summary>Rewrite one instance's matrices in place (a moved object).</summary>
        internal static void MoveInstance(int slot, Matrix4x4 m)
        {
            if (slot < 0 || slot >= s_high)
            {
                return;
            }

            uint stored = s_instBatch[slot];
            if (stored == 0 || stored > (uint)s_batches.Count)
            {
                return;
            }

            Batch batch = s_batches[(int)stored - 1];
            if (BadInstance(batch, m))
            {
                // The cells are untouched here, so the old cell entry stays consistent with
                // s_instPos.
                return; // the instance keeps its last good place
            }

            // The old position resolves the old cell before the slot is rewritten.
            s_cells.Remove(batch.Index, s_instPos[slot]);

            // This must run before s_inst[slot] is rewritten below, because MovedLod reads the
            // previous inverse rows from that slot.
            Vector4 lodOnCell = MovedLod(slot, m, batch, out float moveStart, out float moveEnd);
            Matrix4x4 mInv = m.inverse;
            NoteMatrix(m, mInv);
            NoteScale(batch, m);

            s_inst[slot] = new GpuInstance
            {
                O0 = m.GetRow(0),
                O1 = m.GetRow(1),
                O2 = m.GetRow(2),
                W0 = mInv.GetRow(0),
                W1 = mInv.GetRow(1),
                W2 = mInv.GetRow(2),
            };
            s_instPos[slot] = m.GetColumn(3);
            s_instLod[slot] = lodOnCell;

            Bounds worldBounds = TransformBounds(batch.LocalBounds, m);
            // Encapsulation only: the batch bounds never shrink on a move.
            batch.World.Encapsulate(worldBounds);

            s_phEpoch++;

            // The cell this instance now resolves to.
            s_cells.Add(batch.Index, s_instPos[slot], worldBounds.min, worldBounds.max, moveEnd, moveStart);
            MarkDirty(slot);
        }

        /// <summary>
        /// The moved instance's LOD sphere: the old world center is taken back into
        /// the instance's local frame through the old inverse, then out through the
        /// new matrix.
        /// </summary>
        private static Vector4 MovedLod(int slot, Matrix4x4 m, Batch batch, out float cellStart, out float cellEnd)
        {
            Vector4 lod = s_instLod[slot];
            GpuInstance prev = s_inst[slot];
            cellStart = cellEnd = 0f;
            // All-zero inverse rows mean the slot was stored as the default by the broken-value
            // branch of AddInstance. Such a slot, or one without a sphere, gets no LOD sphere.
            if (lod.w == 0f || (prev.W0 == Vector4.zero && prev.W1 == Vector4.zero && prev.W2 == Vector4.zero))
            {
                return Vector4.zero;
            }

            var c = new Vector4(lod.x, lod.y, lod.z, 1f);
            Vector3 localCenter = m.MultiplyPoint3x4(
                new Vector3(Vector4.Dot(prev.W0, c), Vector4.Dot(prev.W1, c), Vector4.Dot(prev.W2, c)));
            var moved = new Vector4(localCenter.x, localCenter.y, localCenter.z, lod.w);
            if (batch.LodPerInstance)
            {
                // The distances are stored packed per instance: unpack them
                int packed = new IntFloat { F = lod.w }.I;
                // This undoes PackLod. The low half is the start distance. A high half of 65504 is
                // the "no end" value from LodDistances, so it goes back to 0 for the cells.
                cellStart = Mathf.HalfToFloat((ushort)(packed & 0xFFFF));
                float hi = Mathf.HalfToFloat((ushort)((packed >> 16) & 0xFFFF));
                cellEnd  = hi < 65504f ? hi : 0f;
            }
            else
            {
                // In shared-range batches, w holds the plain sphere size.
                cellEnd = batch.EndHeight > 0f ? lod.w / batch.EndHeight : 0f;
                cellStart = LodStartDistance(batch, moved);
            }
            return moved;
        }

        private static bool SparseOn =>
            BelriNiaPlugin.IndirectSparseUpload == null
            || BelriNiaPlugin.IndirectSparseUpload.Value;

        /// <summary>Widens the dirty range and sets the slot's bit, one bit per slot.</summary>
        private static void MarkDirty(int slot)
        {
            if (slot < s_dirtyMin)
            {
                s_dirtyMin = slot;
            }
            if (slot > s_dirtyMax)
            {
                s_dirtyMax = slot;
            }

            // Each 64-bit word covers 64 slots. Slot 130 is word 2, bit 2. The array grows to a
            // power of two to limit resizes.
            int word = slot >> 6;
            if (word >= s_dirtyBits.Length)
            {
                Array.Resize(ref s_dirtyBits, Mathf.NextPowerOfTwo(word + 1));
            }
            s_dirtyBits[word] |= 1ul << (slot & 63);
        }

        /// <summary>Local bounds into world space: the center through the matrix, the
        /// extents through the absolute rotation-scale part.</summary>
        private static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 center = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            var extents = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            // Bounds takes a full size, so the extents are doubled.
            return new Bounds(center, extents * 2f);
        }

        internal static void EndFrame()
        {
            if (!Active)
            {
                return;
            }
            GateTick();
            EbmCreatureVerify.Tick();
            // Nothing left on the path: only refusals of groups that left are cleared.
            if (s_gate == 2 && s_live == 0 && s_groups.Count == 0)
            {
                // Groups that left are still cleared from s_refused here. This keeps the refusal
                // map from holding groups that no longer exist while the path is idle.
                s_aliveValid = false;
                // Every refusal whose group still exists was stamped this frame by
                // Take; the others leave now.
                if (!s_settledFrame)
                {
                    foreach (var kv in s_refused)
                    {
                        if (kv.Value.Item2 != s_frame)
                        {
                            s_gone.Add(kv.Key);
                        }
                    }
                    foreach (ZoneInstanceGroup g in s_gone)
                    {
                        s_refused.Remove(g);
                    }
                    s_gone.Clear();
                }
                VegPrepassFrameStart();
                GateZeroDetach();
                LastCalls = 0;
                LastInstances = 0;
                return;
            }
            s_cellVerdictSame = false;
            PhaseBegin();

            var ph0 = PhT();
            using (PhMarker[0].Auto())
            {
                // A group that stopped rendering frees its bytes now. A settled frame
                // skips the scan: every entry was stamped this frame by Take.
                if (!s_settledFrame)
                {
                    foreach (KeyValuePair<ZoneInstanceGroup, GroupSlots> kv in s_groups)
                    {
                        if (kv.Value.Seen != s_frame)
                        {
                            s_gone.Add(kv.Key);
                        }
                    }
                }
                // s_gone is reused. It first holds unseen registered groups, which must be dropped
                // before they are removed from s_groups, because Drop needs their slots. After
                // that it also holds departed refusals. Removing a dropped group from s_refused
                // changes nothing.
                bool removed = s_gone.Count > 0;
                long ph = removed ? EbmSelfCost.ZT() : 0L;
                foreach (ZoneInstanceGroup g in s_gone)
                {
                    // Drop runs before the registry entry is removed, while reg is still
                    // reachable.
                    Drop(g, s_groups[g]);
                    s_groups.Remove(g);
                    Overrides.IndirectLooks.Forget(g);
                }
                EbmSelfCost.ZAcc(12, ph, s_gone.Count);

                // Refusals not stamped this frame belong to groups that left.
                if (!s_settledFrame)
                {
                    foreach (var kv in s_refused)
                    {
                        if (kv.Value.Item2 != s_frame)
                        {
                            s_gone.Add(kv.Key);
                        }
                    }
                }
                foreach (ZoneInstanceGroup g in s_gone)
                {
                    s_refused.Remove(g);
                }
                s_gone.Clear();

                // Staging advances only after departed groups are dropped, since Drop cancels
                // their stages.
                StageTick();

                MaybeCompactCells(removed);
                RefreshAlive();
            }
            PhAcc(0, ph0);

            // This frame's draws start from zeros whatever happened during it.
            VegPrepassFrameStart();

            var cam = Utils.GetMainCamera();
            if (cam == null || s_live == 0)
            {
                if (s_live == 0)
                {
                    GateZeroDetach();
                }
                LastCalls = 0;
                LastInstances = 0;
                IndirectStats.FrameEnd();
                PhaseEnd();
                return;
            }
            s_gateZeroDetached = false;

            try
            {
                ph0 = PhT();
                using (PhMarker[1].Auto())
                {
                    PresizeTick();
                    EnsureBuffers();
                    EnsureCascadeBuffers();
                }
                PhAcc(1, ph0);

                ph0 = PhT();
                using (PhMarker[2].Auto())
                {
                    Upload();
                    UploadFlips();
                }
                PhAcc(2, ph0);
                // The camera is stored before the looks upload, the cull and the draw.
                s_drawCamera = cam;
                ph0 = PhT();
                using (PhMarker[3].Auto())
                {
                    if (Overrides.IndirectLooks.Upload())
                    {
                        s_bindingsDirty = true;
                    }
                }
                PhAcc(3, ph0);

                ph0 = PhT();
                using (PhMarker[4].Auto())
                {
                    Cull(cam);
                }
                PhAcc(4, ph0);
                ph0 = PhT();
                using (PhMarker[8].Auto())
                {
                    Draw();
                }
                PhAcc(8, ph0);
            }
            catch (Exception e)
            {
                // The fault text stays set until the key is toggled off and on, and the path goes
                // inactive so standard rendering takes over.
                s_faulted = "it threw " + e.GetType().Name + ": " + e.Message + " (latched until the key goes off and on)";
                SetActive(false, s_faulted);
                return;
            }
            IndirectStats.FrameEnd();
            PhaseEnd();
        }
    }
}
