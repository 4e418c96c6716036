/*
 * Keeps the GPU side of indirect drawing laid out. It grows the per-slot instance buffers, either
 * copying the live prefix on the GPU or marking all live slots for re-upload. It gives each batch
 * a window in the visible list, by a full rebuild or by appending queued batches first-fit, and
 * writes the batch rows and draw-argument rows. It also sorts the draw order and checks instance
 * matrices before they are drawn, naming refused and unusual ones with the context that callers
 * set through SetGroupContext or SetCoveredContext. CellReuseStore records the camera, sun,
 * cascade and light inputs of a cell verdict, and CellReuseValid later compares the current inputs
 * with them, recording the first that no longer matches as the reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        // Create the three per-slot buffers, at the current watermark, and seed them from the old buffers on the GPU.
        private static void EnsureBuffers()
        {
            // Remade when there is no buffer, when it is smaller than the CPU array, or when a
            // trim was requested and it is larger; s_inst.Length is the slot count every new
            // buffer gets.
            if (s_instBuf == null || s_instBuf.count < s_inst.Length ||
                (s_trimRemake && s_instBuf.count > s_inst.Length))
            {
                long w0 = Stopwatch.GetTimestamp();
                // Used only by the log line below.
                int oldLen = s_instBuf != null ? s_instBuf.count : 0;
                // The trim request is one-shot: it is cleared as soon as a remake starts.
                s_trimRemake = false;
                GraphicsBuffer inst = new GraphicsBuffer(GraphicsBuffer.Target.Structured, s_inst.Length,
                    Marshal.SizeOf<GpuInstance>());
                // Four bytes per slot here and sixteen for the LOD row below (four floats per
                // slot).
                GraphicsBuffer batchU = new GraphicsBuffer(GraphicsBuffer.Target.Structured, s_inst.Length, 4);
                GraphicsBuffer lodF = new GraphicsBuffer(GraphicsBuffer.Target.Structured, s_inst.Length, 16);
                // The GPU copy needs all three old buffers, a valid kernel index and the compute
                // shader; missing any one of them takes the re-upload branch.
                if (GpuGrowOn && s_instBuf != null && s_instBatchBuf != null && s_instLodBuf != null &&
                    EbmIndirectAssets.KernelCopyGrow >= 0 && EbmIndirectAssets.Cull != null)
                {
                    // Copy the live prefix on the GPU. This keeps the grow cost away from the main thread.
                    ComputeShader cs = EbmIndirectAssets.Cull;
                    int k = EbmIndirectAssets.KernelCopyGrow;
                    // The smaller of old and new sizes, so a shrinking trim copies only the slots
                    // that fit the new buffer.
                    int n = Mathf.Min(s_instBuf.count, s_inst.Length);
                    cs.SetBuffer(k, EbmIndirectAssets.IdCopySrcInst, s_instBuf);
                    cs.SetBuffer(k, EbmIndirectAssets.IdCopyDstInst, inst);
                    cs.SetBuffer(k, EbmIndirectAssets.IdCopySrcU, s_instBatchBuf);
                    cs.SetBuffer(k, EbmIndirectAssets.IdCopyDstU, batchU);
                    cs.SetBuffer(k, EbmIndirectAssets.IdCopySrcF, s_instLodBuf);
                    cs.SetBuffer(k, EbmIndirectAssets.IdCopyDstF, lodF);
                    cs.SetInt(EbmIndirectAssets.IdCopyCount, n);
                    // One group per 64 slots; when n is 0 the Max calls still dispatch a single
                    // group.
                    int groups = Mathf.CeilToInt(n / 64f);
                    // X is capped at 65535 groups and the rest spills into Y: for n = 10,000,000,
                    // groups = 156,250, so the dispatch is 65535 x 3 x 1.
                    cs.Dispatch(k, Mathf.Min(Mathf.Max(1, groups), 65535), Mathf.Max(1, Mathf.CeilToInt(groups / 65535f)), 1);
                    s_gpuGrows++;
                    // The frame of the last GPU grow is kept alongside the grow count.
                    s_lastGrowFrame = Time.frameCount;
                }
                else
                {
                    // Re-upload live data.
                    s_dirtyMin = 0;
                    // The whole live range is marked dirty; with s_high at 0 this becomes -1 to 0,
                    // an empty range.
                    s_dirtyMax = s_high - 1;
                    // Forces the next upload to send the CPU mirror in full, since the new buffers
                    // start without the old contents.
                    s_fullUpload = true;
                }

                // The release follows the copy dispatch, which was issued with the old buffers
                // bound as sources.
                Release(ref s_instBuf);
                Release(ref s_instBatchBuf);
                Release(ref s_instLodBuf);
                s_instBuf = inst;
                s_instBatchBuf = batchU;
                s_instLodBuf = lodF;
                // Everything bound to the old buffers must be bound again to the new ones.
                s_bindingsDirty = true;
                EasyBakeLog.Debug(string.Format(
                    "[Indirect] instance buffers re-made: {0} -> {1} slots ({2} in use) at frame {3}, t {4:0.0} s; " +
                    "{5:0.00} ms on the main thread for the three buffers and the copy call " +
                    "(the GPU side of the copy is not in this figure)",
                    oldLen, s_inst.Length, s_high, Time.frameCount, Time.unscaledTime,
                    (Stopwatch.GetTimestamp() - w0) * 1000.0 / Stopwatch.Frequency));
            }

            bool stable = StableOn;
            // Switching the stable-layout setting in either direction forces a full rebuild.
            if (stable != s_lastStable) { s_lastStable = stable; s_layoutDirty = true; }
            // A change of the merged-casters state rebuilds the layout.
            if (MergedCastersReady() != s_mergeActive && s_lastCascadeDraws > 0)
                NoteCasterFlip("IndirectMergedCasters " + (MergedCastersReady() ? "on" : "off"));
            if (MergedCastersReady() != s_mergeActive) s_layoutDirty = true;
            int nb = s_batches.Count;
            // With a clean layout and a batch buffer in place, there is either nothing to do, a
            // first-fit placement, or a fall-through to the rebuild.
            if (!s_layoutDirty && s_batchBuf != null)
            {
                if (s_place.Count == 0) return;
                // PlaceQueued fails when the queue does not fit; the stable setting and spare
                // batch rows are needed to try it at all.
                if (stable && nb <= s_batchCap && PlaceQueued()) return;   // first-fit, no rebuild
                s_layoutDirty = true;                                      // fall through to a full rebuild
            }

            // Full layout: every batch gets the presize margin and a contiguous window.
            foreach (Batch b in s_batches)
            {
                // A batch whose mesh is gone keeps its row but is laid out as empty.
                if (b.Mesh == null) b.Count = 0;
                // A quarter more than the current count plus StatWords: a batch of 100 gets 125 +
                // StatWords slots.
                b.Capacity = b.Count + (b.Count / 4) + StatWords;
                b.PlaceQueued = false;
                b.Placed = true;
            }
            // Caster groups are built before the row writes below, which store each batch's group
            // leader.
            BuildCasterGroups(nb);
            int vo = 0;
            // Windows are packed end to end: ranges of 10 and 20 give offsets 0 and 10 and vo =
            // 30.
            foreach (Batch b in s_batches) { b.VisibleOffset = vo; vo += RangeOf(b); }
            s_place.Clear();
            // Stable layouts keep spare rows: 100 batches give max(16, 125, presize) rounded up to
            // a power of two, 128 when the presize is smaller; otherwise exactly nb.
            int nbp = stable ? Mathf.NextPowerOfTwo(Mathf.Max(Mathf.Max(16, nb + (nb / 4)), s_presizeBatches)) : nb;
            // Stable layouts keep a quarter plus 1024 spare slots per view: vo = 30,000 gives
            // 38,524, rounded up to 65,536 unless the presize stride is larger.
            int strideP = Mathf.NextPowerOfTwo(
                Mathf.Max(1, stable ? Mathf.Max(vo + (vo / 4) + 1024, s_presizeStride) : vo));
            // Must be set before WriteBatchRows, whose argument offsets are computed with
            // s_batchCap.
            s_batchCap = nbp;
            s_visibleUsed = vo;            // everything is contiguous right after the rebuild
            s_visibleWaste = 0;
            // The CPU arrays only grow, and always to a power of two, so later rebuilds with a few
            // more batches reuse them.
            if (s_gpuBatches.Length < nbp)
                s_gpuBatches = new GpuBatch[Mathf.NextPowerOfTwo(Mathf.Max(1, nbp))];
            if (s_args.Length < nbp * Views * ArgWords)
                s_args = new uint[Mathf.NextPowerOfTwo(Mathf.Max(1, nbp)) * Views * ArgWords];
            // Argument rows are laid out as (view * s_batchCap + batch) * ArgWords; clearing all
            // nbp rows leaves the spare rows drawing nothing.
            Array.Clear(s_args, 0, nbp * Views * ArgWords);
            for (int b = 0; b < nb; b++) WriteBatchRows(b);
            // The GPU buffers follow the CPU array lengths and, like them, are only remade when
            // too small.
            if (s_batchBuf == null || s_batchBuf.count < s_gpuBatches.Length)
            {
                Release(ref s_batchBuf);
                s_batchBuf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, s_gpuBatches.Length,
                    Marshal.SizeOf<GpuBatch>());
            }
            if (s_argsBuf == null || s_argsBuf.count < s_args.Length)
            {
                Release(ref s_argsBuf);
                s_argsBuf = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured,
                    s_args.Length, 4);
            }
            // The visible buffer holds one stride per view; a larger stride also drops the cascade
            // and other buffers, which are sized from it.
            if (s_visibleBuf == null || s_visibleStride < strideP)
            {
                Release(ref s_visibleBuf);
                s_visibleStride = strideP;
                s_visibleBuf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, strideP * Views, 4);
                Release(ref s_cascScratch);
                Release(ref s_cascVisible);
                Release(ref s_otherScratch);
                Release(ref s_otherVisible);
            }
            if (s_otherVisible == null)
            {
                // Seven strides, the same span the other-list bindings use, which start at 6 *
                // s_visibleStride.
                s_otherScratch = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource,
                    s_visibleStride * 7, 4);
                s_otherVisible = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopyDestination, s_visibleStride * 7, 4);
                // A new epoch and the dirty flags make the cascade and other-list users bind the
                // new buffers.
                s_bindEpoch++;
                s_cascadesDirty = true;
                s_bindingsDirtyOther = true;
            }
            // At least one row is sent, even with no batches.
            s_batchBuf.SetData(s_gpuBatches, 0, 0, Mathf.Max(1, nb));
            s_argsBuf.SetData(s_args, 0, 0, Mathf.Max(1, nbp) * Views * ArgWords);
            s_lastLayoutFrame = Time.frameCount;
            s_layoutDirty = false;
            s_bindingsDirty = true;
            // The order is built after the rows are written, from the final batch list.
            BuildOrder(nb);
            s_layouts++;
            // The sizes this layout used are passed to NotePresizeLayout.
            NotePresizeLayout(nbp, s_visibleStride);
            EasyBakeLog.Debug(string.Format("[Indirect] layout: {0} batch(es) in {1} row(s), {2} instance(s) in {3} slot(s), visible stride {4}",
                nb, nbp, s_live, s_high, s_visibleStride));
            SayLodMerge(nb);
        }

        // The note on IndirectLodPerInstance, at Info when the setting changed and at Debug otherwise.
        // The distinct mesh+material+shadow+layer count is the most batches a LOD-window merge could join,
        // which is what shows whether this level has anything left to find.
        private static void SayLodMerge(int nb)
        {
            bool on = LodPerInstanceOn;
            // The key is everything but the LOD window, so batches that differ only in their LOD
            // window share a key.
            HashSet<Tuple<Mesh, int, Material, ShadowCastingMode, int>> ports =
                new HashSet<Tuple<Mesh, int, Material, ShadowCastingMode, int>>();
            int per = 0;
            for (int i = 0; i < nb; i++)
            {
                Batch b = s_batches[i];
                if (b.LodPerInstance) per++;
                ports.Add(Tuple.Create(b.Mesh, b.SubMesh, b.Material, b.Shadows, b.Layer));
            }

            // Each duplicate key is a batch a merge could fold into another: 10 batches with 7
            // distinct keys give 3.
            int mergeable = nb - ports.Count;
            string msg = string.Format(
                "[Indirect] IndirectLodPerInstance {0}: {1} of {2} batch(es) carry their LOD window per instance; " +
                "{3} distinct mesh+material+shadow+layer, so a LOD-window merge can join at most {4} batch(es) here{5}",
                on ? "ON" : "off", per, nb, ports.Count, mergeable, on ? " (already joined)" : "");
            // Info only when the setting differs from the last reported state, so each change is
            // logged once at that level.
            if (s_lodMergeSaid != on) { s_lodMergeSaid = on; EasyBakeLog.Info(msg); }
            else EasyBakeLog.Debug(msg);
        }

        // On unless the setting turns it off.
        private static bool LooksChangeDrivenOn
        {
            // A missing setting counts as on.
            get { return BelriNiaPlugin.IndirectLooksChangeDriven == null || BelriNiaPlugin.IndirectLooksChangeDriven.Value; }
        }

        // Takes and clears the per-reason counts; "none" when nothing was recorded.
        internal static string LooksWhyTake()
        {
            StringBuilder sb = new StringBuilder();
            // Only reasons with a count are written, and each is reset to zero as it is read.
            for (int i = 0; i < s_looksWhy.Length; i++)
                if (s_looksWhy[i] > 0)
                {
                    sb.Append(sb.Length > 0 ? ", " : "").Append(LooksWhyNames[i]).Append(' ').Append(s_looksWhy[i]);
                    s_looksWhy[i] = 0;
                }
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        // A NaN, an infinity, or a sum too large to trust.
        private static bool Finite(Vector4 v) { float s = v.x + v.y + v.z + v.w; return !float.IsNaN(s) && !float.IsInfinity(s) && Mathf.Abs(s) < 1e7f; }

        // What the instance being added right now is, named by whoever sets it.
        internal static void SetGroupContext(int count, Vector3 pos)
        {
            // The transform and renderer are cleared so a later message does not name a previous
            // covered object.
            s_ctxKind = CtxKind.Group; s_ctxCount = count; s_ctxPos = pos; s_ctxT = null; s_ctxR = null;
        }

        internal static void SetCoveredContext(Transform t, Renderer partOrNull)
        {
            // The kind depends only on whether a part renderer was passed; a null transform still
            // gives a covered context at the origin.
            s_ctxKind = partOrNull != null ? CtxKind.CoveredPart : CtxKind.Covered;
            s_ctxT = t; s_ctxR = partOrNull; s_ctxPos = t != null ? t.position : Vector3.zero;
        }

        private static string AddContext()
        {
            switch (s_ctxKind)
            {
                // Positions are printed to whole units.
                case CtxKind.Group:       return "baked group of " + s_ctxCount + " at " + s_ctxPos.ToString("F0");
                case CtxKind.Covered:     return "covered '" + (s_ctxT != null ? s_ctxT.gameObject.name : "?") + "' (level back on) at " + s_ctxPos.ToString("F0");
                case CtxKind.CoveredPart: return "covered '" + (s_ctxT != null ? s_ctxT.gameObject.name : "?") + "/" +
                                                 (s_ctxR != null ? s_ctxR.gameObject.name : "?") + "' at " + s_ctxPos.ToString("F0");
                default:                  return "?";
            }
        }

        /// <summary>
        /// A null batch is never reported as bad.
        /// </summary>
        private static bool BadInstance(Batch b, Matrix4x4 m)
        { return b != null && BadInstance(b.Mesh, b.SubMesh, b.LocalBounds, m); }

        // The same check as below, with the submesh's own bounds.
        internal static bool RefuseCovered(Mesh mesh, int subMesh, in Matrix4x4 m)
        {
            // The submesh index is clamped into range, so an out-of-range index reads the first or
            // last submesh.
            Bounds local = mesh.GetSubMesh(Mathf.Clamp(subMesh, 0, mesh.subMeshCount - 1)).bounds;
            if (local.size == Vector3.zero) local = mesh.bounds;   // the submesh descriptor carries no bounds of its own
            return BadInstance(mesh, subMesh, local, m);
        }

        private static bool BadInstance(Mesh mesh, int subMesh, Bounds localBounds, Matrix4x4 m)
        {
            // Refused: a non-finite value, no volume, or a world box far larger than its own mesh.
            bool ok = true;
            // The scan stops at the first NaN or infinity among the 16 entries.
            for (int i = 0; i < 16 && ok; i++) ok = !float.IsNaN(m[i]) && !float.IsInfinity(m[i]);
            float sx = 0f, sy = 0f, sz = 0f, hi = 0f, lo = 0f, det = 0f, wb = 0f;
            string bad = null;
            if (!ok) bad = "a value that is not finite";
            else
            {
                // Squared lengths of the first three columns, the squared scale along each local
                // axis.
                Vector4 sq = new Vector4(m.m00 * m.m00 + m.m10 * m.m10 + m.m20 * m.m20,
                                         m.m01 * m.m01 + m.m11 * m.m11 + m.m21 * m.m21,
                                         m.m02 * m.m02 + m.m12 * m.m12 + m.m22 * m.m22, 0f);
                sx = Mathf.Sqrt(sq.x);
                sy = Mathf.Sqrt(sq.y);
                sz = Mathf.Sqrt(sq.z);
                hi = Mathf.Max(sx, Mathf.Max(sy, sz));
                lo = Mathf.Min(sx, Mathf.Min(sy, sz));
                det = m.determinant;
                wb = TransformBounds(localBounds, m).size.magnitude;
                // Refused when an axis scale is near zero or the determinant is tiny next to the
                // scale product: scales 1, 1, 1 with determinant 0.00005 are below 0.0001, a
                // sheared or flattened matrix.
                if (lo <= 1e-6f || Mathf.Abs(det) < 1e-4f * sx * sy * sz) bad = "no volume (determinant " + det.ToString("G3") + ")";
                else if (wb > 300f && wb > MaxBoxPerMeshSize * (2f * localBounds.extents.magnitude))
                    bad = string.Format("world box {0:0} m, {1:0}x its own mesh", wb, wb / Mathf.Max(0.001f, 2f * localBounds.extents.magnitude));
            }
            if (bad == null)
            {
                // An unusual scale still draws; it is named once per mesh and scale pair.
                if (hi > 10f || lo < RegBeat)
                    if (wb > 150f || wb < RegBeat)   // an extreme world box
                    {
                        string nm = mesh != null ? mesh.name : "?";
                        // The set of named scale pairs is capped at MaxNamedInstances, and scales
                        // are rounded to three decimals for the key, so near-identical scales are
                        // named once.
                        if (s_scaleNamed.Count < MaxNamedInstances && s_scaleNamed.Add(nm + "|" + hi.ToString("0.###") + "|" + lo.ToString("0.###")))
                            EasyBakeLog.Debug(string.Format("[Integrity] unusual scale, still drawn: mesh '{0}' submesh {1}, scales {2:0.###} / {3:0.###} / {4:0.###}, context {5}, position {6}",
                                nm, subMesh, sx, sy, sz, AddContext(), m.GetColumn(3)));
                    }
                // An unusual but valid matrix is still accepted.
                return false;
            }
            string name = mesh != null ? mesh.name : "?";
            // Every refused instance is counted, whether or not it is named.
            s_badInst++;
            string ctx = AddContext();
            // The first refusal for each mesh and context goes out at Error until the cap is
            // reached; every other one is logged at Debug with its running number.
            if (s_badNamed.Count < MaxNamedInstances && s_badNamed.Add(name + "|" + ctx))
                EasyBakeLog.Error(string.Format("[Integrity] BAD INSTANCE NOT DRAWN at frame {0}: {1}; mesh '{2}' submesh {3}, context {4}; scales {5:0.###} / {6:0.###} / {7:0.###}, position {8}",
                    Time.frameCount, bad, name, subMesh, ctx, sx, sy, sz, m.GetColumn(3)));
            else EasyBakeLog.Debug(string.Format("[Integrity] bad instance #{0} not drawn: {1}; mesh '{2}', context {3}, position {4}",
                s_badInst, bad, name, ctx, m.GetColumn(3)));
            return true;
        }

        // The largest scale this batch has seen, feeding its not-yet-loaded margin.
        private static void NoteScale(Batch b, Matrix4x4 m)
        {
            if (b == null) return;
            Vector4 sq = new Vector4(m.m00 * m.m00 + m.m10 * m.m10 + m.m20 * m.m20,
                                     m.m01 * m.m01 + m.m11 * m.m11 + m.m21 * m.m21,
                                     m.m02 * m.m02 + m.m12 * m.m12 + m.m22 * m.m22, 0f);
            // Squared scales are compared with the squared maximum, so the square root is only
            // taken on a new maximum; squares of 1e8 or more (a scale of 10,000) are ignored.
            float s = Mathf.Max(sq.x, Mathf.Max(sq.y, sq.z));
            if (s > b.MaxScale * b.MaxScale && s < 1e8f) b.MaxScale = Mathf.Sqrt(s);
        }

        // Log any matrix that would not draw where it claims.
        private static void NoteMatrix(Matrix4x4 m, Matrix4x4 inv)
        {
            // Counted as bad when singular or when any of the first three rows of the matrix or
            // its inverse fails Finite.
            bool singular = Mathf.Abs(m.determinant) < 1e-12f;
            if (!singular && Finite(m.GetRow(0)) && Finite(m.GetRow(1)) && Finite(m.GetRow(2)) &&
                Finite(inv.GetRow(0)) && Finite(inv.GetRow(1)) && Finite(inv.GetRow(2))) return;
            // The count covers every bad matrix even though only the first is logged.
            s_badMatrices++;
            // Logged once per session.
            if (s_badMatrixSaid) return;
            s_badMatrixSaid = true;
            EasyBakeLog.Error(string.Format("[Integrity] {0} INSTANCE MATRIX at frame {1} (det {2}): m rows {3} {4} {5}, inverse rows {6} {7} {8} (scale {9})",
                singular ? "SINGULAR" : "NON-FINITE",
                Time.frameCount, m.determinant,
                m.GetRow(0), m.GetRow(1), m.GetRow(2), inv.GetRow(0), inv.GetRow(1), inv.GetRow(2), m.lossyScale));
        }

        internal static long HeapBytes()
        {
            // A byte estimate of the CPU arrays: 96 bytes per instance slot, 4 per batch index,
            // argument word and order entry, 64 per batch row, and one per s_vis entry.
            return s_inst.Length * 96L + s_instBatch.Length * 4L + s_args.Length * 4L
                   + s_gpuBatches.Length * 64L + s_vis.Length + s_order.Length * 4L;
        }

        // The position and LOD mirrors.
        internal static long HeapBytesPosLod()
        {
            return s_instPos.Length * 12L + s_instLod.Length * 16L;   // Vector3 + Vector4, per slot
        }

        /// <summary>
        /// Returns the count and resets it to zero.
        /// </summary>
        internal static int LooksSkippedTake() { int v = s_looksSkipped; s_looksSkipped = 0; return v; }

        /// <summary>
        /// A missing setting counts as on.
        /// </summary>
        private static bool CellReuseOn
        { get { return BelriNiaPlugin.IndirectCellReuse == null || BelriNiaPlugin.IndirectCellReuse.Value; } }

        // The sun's forward direction, or zero when there is no sun light.
        private static Vector3 SunFwd()
        {
            // A missing environment manager or light gives the zero vector.
            EnvMan em = EnvMan.instance; Light dl = em != null ? em.m_dirLight : null;
            return dl != null ? dl.transform.forward : Vector3.zero;
        }

        /// <summary>
        /// Needs cell reuse on as well, and is off when its own setting is missing.
        /// </summary>
        private static bool CellReusePerCellOn
        { get { return CellReuseOn && BelriNiaPlugin.IndirectCellReusePerCell != null && BelriNiaPlugin.IndirectCellReusePerCell.Value; } }

        /// <summary>
        /// Off when the setting is missing.
        /// </summary>
        private static bool FaceRowsOnReuseOn
        { get { return BelriNiaPlugin.IndirectFaceRowsOnReuse != null && BelriNiaPlugin.IndirectFaceRowsOnReuse.Value; } }

        private static string CellReusePerCellLine()
        {
            // Builds the per-cell summary and resets every counter it reports, so each call covers
            // the period since the last one.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(160);
            sb.Append(string.Format("; per-cell reuse: {0} frame(s) merged {1} changed cell(s), {2} kept the verdict after removals only, {3} full walk(s) (why:",
                s_crPerCellMerges, s_crPerCellMergedCells, s_crPerCellRemoveOnly, s_crPerCellFull));
            for (int i = 0; i < s_crPerCellWhy.Length; i++) { sb.Append(' '); sb.Append(CrPerCellWhyNames[i]); sb.Append(' '); sb.Append(s_crPerCellWhy[i]); sb.Append(',');
                s_crPerCellWhy[i] = 0; }
            sb.Append(')');
            s_crPerCellMerges = s_crPerCellMergedCells = s_crPerCellRemoveOnly = s_crPerCellFull = 0;
            return sb.ToString();
        }

        // Whether the stored verdict still holds for this camera. Every input it depends on must match the
        // stored one; the first that does not is recorded as the reason.
        private static bool CellReuseValid(Camera cam, int faceViews, float min, bool mergeCells = false)
        {
            // The reason is set before each group of tests, so a false return leaves the group
            // that failed.
            s_crPerCellWhyNow = (int)CrPerCellWhy.SunMoved;
            // The sun may turn only by the angle stored with the verdict; with no sun the dot is
            // 0, below the stored cosine, so no verdict is reused.
            if (Vector3.Dot(SunFwd(), s_crSun) < s_crSunCos
                || s_crShadowPlanes != s_shadowPlaneCount || s_crShadowMask != s_shadowPlaneMask) return false;
            s_crPerCellWhyNow = (int)CrPerCellWhy.Projection;
            // Exact comparisons: any change of field of view, aspect, LOD bias or minimum
            // invalidates.
            if (cam.fieldOfView != s_crFov || cam.aspect != s_crAspect
                || QualitySettings.lodBias != s_crLodBias || min != s_crMin) return false;
            s_crPerCellWhyNow = (int)CrPerCellWhy.Shape;
            // When cells are being merged, a changed cell version alone does not invalidate; every
            // other count must still match.
            if ((!mergeCells && s_crVersion != s_cells.Version) || s_crFaces != faceViews
                || s_crLights != s_localCount || s_crCascades != s_cascadeCount
                || s_crBatches != s_batches.Count || s_crWidth != s_cells.BatchCount) return false;
            Transform ct = cam.transform;
            s_crPerCellWhyNow = (int)CrPerCellWhy.Origin;
            // RxBias is compared with a squared distance.
            if ((ct.position - s_crPos).sqrMagnitude > RxBias) return false;
            s_crPerCellWhyNow = (int)CrPerCellWhy.View;
            // Forward and up must both stay within CellReuseTurnCos of the stored axes.
            if (Vector3.Dot(ct.forward, s_crFwd) < CellReuseTurnCos
                || Vector3.Dot(ct.up, s_crUp) < CellReuseTurnCos) return false;
            // A moved cascade or light sphere invalidates the stored verdict.
            s_crPerCellWhyNow = (int)CrPerCellWhy.CascadeSphere;
            for (int i = 0; i < s_cascadeCount; i++)
            {
                Vector4 a = s_cascadeSpheres[i], b = s_crCasc[i];
                // A cascade centre moved by more than the square root of RxBias, or a radius
                // changed by more than 0.5, invalidates.
                if ((new Vector3(a.x - b.x, a.y - b.y, a.z - b.z)).sqrMagnitude > RxBias
                    || Mathf.Abs(a.w - b.w) > 0.5f) return false;
            }
            s_crPerCellWhyNow = (int)CrPerCellWhy.LightSphere;
            for (int i = 0; i < s_localCount; i++)
            {
                Vector4 a = s_localSpheres[i], b = s_crLight[i];
                float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
                // A light centre moved over 1 m invalidates, as does a radius grown by more than 1
                // or shrunk by more than 8.
                if (dx * dx + dy * dy + dz * dz > 1f || a.w > b.w + 1f || a.w < b.w - 8f) return false;
            }
            return true;
        }

        private static void CellReuseStore(Camera cam, int faceViews, float min)
        {
            s_crSun = SunFwd();
            s_crShadowPlanes = s_shadowPlaneCount;
            s_crShadowMask   = s_shadowPlaneMask;
            // The angle the sun may turn before a verdict is stale: the angle 3.5 m subtends at the
            // farthest distance, capped at 0.00436 rad.
            float fardist = s_cells.FarthestCornerFrom(cam.transform.position)
                          + (s_cascadeCount > 0 ? s_cascadeSpheres[s_cascadeCount - 1].w : 0f);
            // At 1000 m, asin(3.5 / 1000) = 0.0035 rad is kept; at 500 m, 0.007 rad is capped to
            // 0.00436; at 1 m or less the cap itself is used.
            float half = fardist > 1f ? Mathf.Asin(Mathf.Clamp01(3.5f / fardist)) : 0.00436f;
            s_crSunCos = Mathf.Cos(Mathf.Min(half, 0.00436f));
            s_crFov = cam.fieldOfView; s_crAspect = cam.aspect;
            s_crLodBias = QualitySettings.lodBias; s_crMin = min;
            Transform ct = cam.transform;
            s_crPos = ct.position; s_crFwd = ct.forward; s_crUp = ct.up;
            s_crVersion = s_cells.Version;
            s_crFaces = faceViews; s_crLights = s_localCount; s_crCascades = s_cascadeCount;
            s_crBatches = s_batches.Count; s_crWidth = s_cells.BatchCount;
            // Copies of the spheres, so later changes to the live arrays show up as differences.
            for (int i = 0; i < s_cascadeCount; i++) s_crCasc[i] = s_cascadeSpheres[i];
            for (int i = 0; i < s_localCount; i++) s_crLight[i] = s_localSpheres[i];
        }

        // Whether batches keep their windows across layouts and new ones are placed first-fit.
        private static bool StableOn { get { return BelriNiaPlugin.IndirectStableLayout == null || BelriNiaPlugin.IndirectStableLayout.Value; } }

        private static void RequestPlace(Batch b)
        {
            // Without the stable layout or a batch buffer there is nothing to append into, so a
            // full rebuild is requested instead.
            if (!StableOn || s_batchBuf == null) { s_layoutDirty = true; return; }
            // The flag keeps a batch from being queued twice.
            if (b.PlaceQueued) return;
            b.PlaceQueued = true;
            s_place.Add(b);
        }

        // The incremental layout: each queued batch gets a fresh window appended after the visible list's
        // used end, with Capacity - Count slots to spare so more instances can join it.
        private static bool PlaceQueued()
        {
            // All-or-nothing on the whole list; anything that does not fit falls back to the full rebuild.
            if (PlaceNeedsFullLayout()) return false;
            int need = 0;
            // The same window size that each batch gets below.
            foreach (Batch p in s_place) need += p.Count + (p.Count / 4) + StatWords;
            // Fails when the new windows overrun the stride or the abandoned windows would pass
            // half of it: stride 65,536 with 60,000 used and 6,000 needed fails.
            if (s_visibleUsed + need > s_visibleStride || s_visibleWaste + need > s_visibleStride / 2)
                return false;
            bool movedOld = false;
            foreach (Batch b in s_place)
            {
                // A batch moving out of an existing window leaves that window as waste; a batch
                // placed for the first time sets movedOld.
                if (b.Placed) s_visibleWaste += b.Capacity; else movedOld = true;
                // Same rule as the full rebuild: a batch without a mesh counts as empty.
                if (b.Mesh == null) b.Count = 0;
                b.Capacity = b.Count + (b.Count / 4) + StatWords;
                b.VisibleOffset = s_visibleUsed;
                // The window offset is set before BindDebugRadius and the row write use it.
                BindDebugRadius(b);
                s_visibleUsed += b.Capacity;
                b.Placed = true;
                b.PlaceQueued = false;
                WriteBatchRows(b.Index);
                // Only this batch's row and its argument rows are uploaded, not the whole arrays.
                s_batchBuf.SetData(s_gpuBatches, b.Index, b.Index, 1);
                for (int lod = 0; lod < Views; lod++)
                {
                    // Same row layout as the full rebuild: view * s_batchCap + batch.
                    int o = (lod * s_batchCap + b.Index) * ArgWords;
                    s_argsBuf.SetData(s_args, o, o, ArgWords);
                }
                Bind(b.CameraProps, b.VisibleOffset);
                // Shadow views read one stride past the camera view, and the other list starts six
                // strides in.
                Bind(b.ShadowProps, s_visibleStride + b.VisibleOffset);
                if (b.OtherProps != null) BindOther(b.OtherProps, 6 * s_visibleStride + b.VisibleOffset);
                BindSlotProps(b);
                b.CasterBound = -1; b.LocalBound = -1;
                // A newly placed batch's casters must join the next frame's mask pass too.
                if (b.Shadows != ShadowCastingMode.Off) NoteCasterMoved(b);
                s_moved++;
            }
            s_place.Clear();
            // A first-time batch has to be added to the draw order; moved batches keep their place
            // in it.
            if (movedOld) BuildOrder(s_batches.Count);   // a batch placed for the first time joins the order
            return true;
        }

        private static void WriteBatchRows(int i)
        {
            Batch b = s_batches[i];
            // Flags: bit 0 casts shadows, bit 1 per-instance LOD window, bit 2 deepest LOD, bits 8
            // to 12 the layer.
            s_gpuBatches[i] = new GpuBatch
            {
                Center = b.LocalBounds.center,
                Extents = b.LocalBounds.extents,
                VisibleOffset = (uint)b.VisibleOffset,
                Flags = (uint)(((uint)b.Shadows != 0 ? 1 : 0)
                       | (b.LodPerInstance ? 2 : 0)            // bit 1: LOD window per instance
                       | (b.LodLast ? 4 : 0)                   // bit 2: this batch holds the deepest LOD seen
                       | ((b.Layer & 31) << 8)),
                Lod = b.Lod, StartHeight = b.StartHeight, EndHeight = b.EndHeight,
                Capacity = (uint)RangeOf(b),   // claim-slot bound
                Pad = (uint)CasterLeaderOf(i),   // caster group leader index
            };
            if (b.Mesh == null)
            {
                b.Tris = 0;
                // Zero the LOD row: a batch whose mesh is gone must be absent in every LOD, not only LOD0.
                for (int l = 0; l < Views; l++) { int o = (l * s_batchCap + i) * ArgWords; s_args[o] = s_args[o + 1] = s_args[o + 2] = s_args[o + 3] = s_args[o + 4] = 0; }
                return;
            }
            // The submesh index is clamped into range, as in RefuseCovered.
            SubMeshDescriptor sm = b.Mesh.GetSubMesh(Mathf.Clamp(b.SubMesh, 0, b.Mesh.subMeshCount - 1));
            // One argument row (5 uints) per LOD slot, the same draw in each.
            b.Tris = sm.indexCount / 3;
            b.VertCount = b.Mesh.vertexCount;
            for (int l = 0; l < Views; l++)
            {
                int o = (l * s_batchCap + i) * ArgWords;
                // Index count, instance count 0, start index, base vertex, start instance 0.
                s_args[o] = (uint)sm.indexCount; s_args[o + 1] = 0; s_args[o + 2] = (uint)sm.indexStart;
                s_args[o + 3] = (uint)sm.baseVertex; s_args[o + 4] = 0;
            }
        }

        // Default off.
        private static bool CullBindCacheOn
        { get { return BelriNiaPlugin.IndirectCullBindCache != null && BelriNiaPlugin.IndirectCullBindCache.Value; } }

        private static void BuildOrder(int nb)
        {
            // Sort an index array by the draw key.
            if (s_order.Length < nb) s_order = new int[Mathf.NextPowerOfTwo(nb)];
            for (int i = 0; i < nb; i++) s_order[i] = i;
            // OrderCompare sorts batch indices from 0 to nb-1.
            Array.Sort(s_order, 0, nb, OrderCompare.Instance);
            s_orderCount = nb;
            // The camera copy: opaque draws first in the sorted key order, then the non-opaque ones.
            // The shadow and local copies keep s_order.
            if (s_camOrder.Length < nb) s_camOrder = new int[Mathf.NextPowerOfTwo(nb)];
            int n = 0;
            // Opaque batches are copied in sorted order; the next loop appends the rest by batch
            // index.
            for (int i = 0; i < nb; i++) if (IsOpaqueQueue(s_batches[s_order[i]])) s_camOrder[n++] = s_order[i];
            for (int i = 0; i < nb; i++) if (!IsOpaqueQueue(s_batches[i])) s_camOrder[n++] = i;   // GIVEN order
            s_camOrderCount = n;
        }

        // 0 to 2 from the setting; 0 when it is not there.
        private static int CameraDrawSortMode
        {
            get
            {
                // Values outside 0 to 2 are clamped.
                return BelriNiaPlugin.IndirectCameraDrawSort == null
                       ? 0 : Mathf.Clamp(BelriNiaPlugin.IndirectCameraDrawSort.Value, 0, 2);
            }
        }

        private static bool IsOpaqueQueue(Batch b)
        {
            // 2500 is RenderQueue.GeometryLast: TransparentCutout at 2450 stays in the opaque run.
            if (b.OpaqueQueue < 0) b.OpaqueQueue = (sbyte)(b.Material != null && b.Material.renderQueue < 2500 ? 1 : 0);
            return b.OpaqueQueue == 1;
        }

        private static bool VisRow(int row, int i)
        {
            // Indices at or beyond the row width count as visible.
            return i >= s_visWidth || s_vis[row * s_visWidth + i];
        }

        private static bool CastsShadows(Batch b)
        {
            // -2 means not yet looked up; a missing pass returns -1 from FindPass and is cached
            // too, so the lookup runs once per batch.
            if (b.Count <= 0 || b.Shadows == ShadowCastingMode.Off || !HasMesh(b) || !HasMaterial(b)) return false;
            if (b.CasterPass == -2) b.CasterPass = b.Material.FindPass("ShadowCaster");
            return b.CasterPass >= 0;
        }
    }
}
