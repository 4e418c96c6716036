/*
 * Records the shadow-caster draws for local spot and point lights, runs periodic GPU consistency
 * checks on the indirect draw data, and provides a console-driven halving search for a faulty
 * batch. RecordLocal gives each local light, or each cube face of a point light while faces are
 * on, a CasterSlot whose command buffer hangs on that light's shadow pass, and re-records a slot
 * through RecordSlot only when its inputs changed. IntegrityTick is the per-frame entry for the
 * checks: it runs the mesh drift and mesh content checks, then, when IndirectIntegrityCheck is on,
 * requests async readbacks whose callbacks OnArgs and OnInst compare the GPU data with snapshots
 * taken at request time. BisectCommand keeps suspect lists and a hidden mask read by BisectHides,
 * and sets s_bindingsDirty so each new mask is applied. The pending flags keep one args readback
 * and one instance readback in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect;

internal static partial class EbmIndirect
{
    /// <summary>
    /// Returns the number of caster draws recorded over all active slots; nb is the count of
    /// entries in s_order. When local shadows switch off while cascades are on and slots are
    /// attached, the buffers stay attached and 0 is returned for up to LocalGraceFrames frames, so
    /// a short gap does not force every slot to be detached and re-recorded.
    /// </summary>
    private static int RecordLocal(int nb)
    {
        // Read before anything changes; the parking loop below also depends on whether local
        // shadows were steady going into this frame.
        bool was = LocalSteadyOn;
        if (!LocalOn)
        {
            // Each off frame raises s_localOffFrames by one; once it reaches LocalGraceFrames the
            // grace ends and everything is detached.
            if (was && CascadesOn && s_slotAttached > 0 && s_localOffFrames < LocalGraceFrames)
            {
                s_localOffFrames++;
                s_localGraceHolds++;
                return 0;
            }
            DetachLocal();
            s_localOffFrames = 0;
            return 0;
        }
        s_localOffFrames = 0;
        bool faces = FacesOn;
        // Toggling faces changes how many slots a point light takes, so every slot is detached;
        // DetachLocal also sets s_localDirty, which forces a full relist below.
        if (faces != s_lastFaces)
        {
            s_lastFaces = faces;
            DetachLocal();
        }
        // One slot a light; while the faces are on, a point light takes six, one a face.
        int slot = 0;
        for (int i = 0; i < s_localCount; i++)
        {
            Light l = s_local[i];
            bool cube = faces && l.type == LightType.Point;
            // f runs once as -1 for a light drawn as a whole, or 0 to 5 for the faces of a cube.
            // For example, one spot light and one point light with faces on fill slot 0 with the
            // spot and slots 1 to 6 with the six faces, seven slots in all.
            for (int f = cube ? 0 : -1; f < (cube ? 6 : 0); f++)
            {
                ShadowMapPass pass = f < 0 ? PassFor(l) : FacePass[f];
                // Slots and their command buffers are created on first use and kept for reuse
                // across frames.
                CasterSlot s = s_slots[slot] ?? (s_slots[slot] = new CasterSlot { Cb = new CommandBuffer { name = "EBM indirect casters, local slot " + slot } });
                // A slot that now serves another light or pass is moved: its buffer comes off the
                // old light, its records are cleared, and it goes onto the new light's pass;
                // RecCount -1 marks it for re-recording.
                if (s.Light != l || s.Pass != pass)
                {
                    if (s.Light != null) s.Light.RemoveCommandBuffer(LightEvent.BeforeShadowMapPass, s.Cb);
                    s.Cb.Clear();
                    s.RecCount = 0;
                    Array.Clear(s.Rec, 0, s.Rec.Length);
                    s.Light = l;
                    s.Pass = pass;
                    l.AddCommandBuffer(LightEvent.BeforeShadowMapPass, s.Cb, pass);
                    s.RecCount = -1;
                }
                // The light index picks the view (7 plus the index) and the property block, so a
                // light that changed index must be re-recorded even if the slot already held it.
                if (s.LightIndex != i) s.RecCount = -1;
                s.LightIndex = i;
                s.Face = f;
                s.Parked = 0;
                slot++;
                if (slot == MaxSlots) break;
            }
        }
        // Slots past the ones in use stay attached, counted in Parked, for up to LocalGraceFrames
        // frames when local shadows were steady; keep ends up one past the highest slot still
        // parked, so s_slotAttached spans every slot that may still hold a buffer.
        int keep = slot;
        for (int i = slot; i < s_slotAttached; i++)
        {
            CasterSlot s = s_slots[i];
            if (s == null) continue;
            if (was && s.Light != null && s.Parked < LocalGraceFrames)
            {
                s.Parked++;
                keep = i + 1;
                continue;
            }
            DetachSlot(s);
        }
        s_slotCount = slot;
        s_slotAttached = keep;
        // A full relist happens when something marked local state dirty or the batch count differs
        // from s_orderCount.
        bool relist = s_localDirty || s_orderCount != nb;
        s_localDirty = false;
        int draws = 0, recorded = 0;
        for (int s = 0; s < s_slotCount; s++)
        {
            CasterSlot slotS = s_slots[s];
            // The record array grows to the next power of two, e.g. nb 300 gives 512; a grown
            // array has lost its records, so the slot re-records.
            if (slotS.Rec.Length < nb) { Array.Resize(ref slotS.Rec, Mathf.NextPowerOfTwo(Mathf.Max(nb, 1))); slotS.RecCount = -1; }
            // RecordSlot stores the faces flag as Bias, so a slot recorded with the other
            // depth-bias setting is redone.
            bool redo = relist || slotS.RecCount < 0 || slotS.Bias != faces;
            // A slot that holds a batch which moved is re-recorded.
            if (!redo && s_localMoved.Count > 0 && SlotHoldsMoved(slotS)) { redo = true; s_localMovedRedos++; }
            // Dirty scan (DirtyScanOn): a slot that SlotUnchanged proves unchanged is neither re-recorded nor stamped; with debug logging every 256th skip is checked against ScanWouldRedo.
            bool scanned = !redo && DirtyScanOn && SlotUnchanged(slotS, nb);
            if (scanned)
            {
                s_dirtySkips++;
                if ((s_dirtySkips & 255) == 0 && EasyBakeLog.DebugOn())
                {
                    s_dirtyProofs++;
                    if (ScanWouldRedo(slotS, nb)) { s_dirtyProofFails++; EasyBakeLog.Warn($"[Indirect] IndirectLocalDirtyScan proof FAILED: slot {slotS.LightIndex}/{slotS.Face} would have re-recorded although every input was unchanged ({s_dirtyProofFails} of {s_dirtyProofs} proofs); turn [Optimize] IndirectLocalDirtyScan off"); }
                }
            }
            else if (!redo) redo = ScanWouldRedo(slotS, nb);
            if (redo) { RecordSlot(slotS, nb, faces); recorded++; }
            // Every slot the scan did not prove unchanged is stamped, whether or not it was
            // re-recorded, so the next frame's checks compare against the current inputs.
            if (!scanned) StampSlot(slotS, nb);
            // Slots left as they were still count, so the total reflects every draw in the
            // buffers.
            draws += slotS.RecCount;
        }
        // Moved batches are handled once, in this frame, then forgotten.
        s_localMoved.Clear();
        s_localRecords += recorded;
        s_lastLocalDraws = draws;
        if (recorded > 0) CensusSlots(nb);
        if (recorded > 0 && EasyBakeLog.DebugOn()) EasyBakeLog.Debug($"[Indirect] local shadows: {s_localCount} light(s) ({LightNames()}), {s_slotCount} buffer(s), {recorded} re-recorded, {draws} caster draw(s)");
        return draws;
    }

    /// <summary>
    /// Clears the slot's buffer and records one indirect draw per casting batch that the slot
    /// wants, in s_order order. Rec[b] marks each batch index drawn and RecCount counts them. With
    /// bias on, the draws are bracketed by SetGlobalDepthBias(1, 1) and a reset to (0, 0), so
    /// commands after this buffer in the pass are not biased.
    /// </summary>
    private static void RecordSlot(CasterSlot s, int nb, bool bias)
    {
        CommandBuffer cb = s.Cb;
        cb.Clear();
        Array.Clear(s.Rec, 0, s.Rec.Length);
        s.RecCount = 0;
        s.Bias = bias;
        int li = s.LightIndex;
        // Local views are numbered from 7 upward; the view picks both the args row and the
        // property block.
        int view = 7 + li;
        if (bias) cb.SetGlobalDepthBias(1f, 1f);
        for (int k = 0; k < nb; k++)
        {
            // Only rows that cast and that this slot wants are drawn.
            int b = s_order[k];
            Batch batch = s_batches[b];
            if (!CasterRowCasts(b) || !CasterRowWantsSlot(s, b)) continue;
            Material src = CasterMaterialOf(batch, out int pass0);
            // A negative pass from CasterMaterialOf means there is no usable caster pass, so the
            // batch is skipped.
            if (pass0 < 0) continue;
            // One property block a local view, cached a batch and bound again when the bind epoch changed.
            if (!s_localCasterInfo.TryGetValue(batch, out MaterialPropertyBlock[] mpbs))
            {
                mpbs = new MaterialPropertyBlock[4];
                // Four blocks, one per local view 7 to 10, each bound at (7 + v) * s_visibleStride
                // + VisibleOffset; the slot's light index selects mpbs[li].
                for (int v = 0; v < 4; v++) { mpbs[v] = new MaterialPropertyBlock(); Bind(mpbs[v], (7 + v) * s_visibleStride + batch.VisibleOffset); }
                s_localCasterInfo[batch] = mpbs;
            }
            else if (batch.LocalBound != s_bindEpoch) for (int v = 0; v < 4; v++) Bind(mpbs[v], (7 + v) * s_visibleStride + batch.VisibleOffset);
            // Stamping the epoch lets later slots that draw the same batch skip rebinding until
            // s_bindEpoch changes.
            batch.LocalBound = s_bindEpoch;
            // The args offset is in bytes: row view * s_batchCap + b times 20, a five-word row of
            // 4-byte values as OnArgs reads them. For example view 7, s_batchCap 1024 and batch 3
            // give row 7171 at byte 143420.
            cb.DrawMeshInstancedIndirect(batch.Mesh, batch.SubMesh, src, pass0, s_argsBuf, (view * s_batchCap + b) * 20, mpbs[li]);
            s.Rec[b] = true;
            s.RecCount++;
        }
        if (bias) cb.SetGlobalDepthBias(0f, 0f);
    }

    /// <summary>
    /// Spot lights get the spotlight pass; anything else, null included, gets the point-light pass.
    /// Used when a light is drawn as one slot rather than per face.
    /// </summary>
    private static ShadowMapPass PassFor(Light l) =>
        l != null && l.type == LightType.Spot ? ShadowMapPass.Spotlight : ShadowMapPass.Pointlight;

    /// <summary>
    /// The slot object and its buffer survive for reuse; RecCount -1 makes sure the slot is
    /// re-recorded once it is attached again.
    /// </summary>
    private static void DetachSlot(CasterSlot s)
    {
        if (s == null) return;
        if (s.Light != null && s.Cb != null) s.Light.RemoveCommandBuffer(LightEvent.BeforeShadowMapPass, s.Cb);
        s.Light = null;
        s.RecCount = -1;
        s.Cb?.Clear();
    }

    private static void DetachLocal()
    {
        // Counts down from the larger of the two counts so parked slots beyond s_slotCount are
        // detached too.
        for (int i = Mathf.Max(s_slotCount, s_slotAttached); i-- > 0;) DetachSlot(s_slots[i]);
        s_slotCount = 0;
        s_slotAttached = 0;
        s_localMoved.Clear();
        // Forces a full relist on the next RecordLocal.
        s_localDirty = true;
    }

    /// <summary>
    /// Besides detaching, drops the cached property blocks and forgets the local lights.
    /// </summary>
    private static void ReleaseLocal()
    {
        DetachLocal();
        s_localCasterInfo.Clear();
        s_localCount = 0;
    }

    private static string LightNames()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s_localCount; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(s_local[i].type == LightType.Spot ? "spot " : "point ").Append(s_local[i].name);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Logs only when the reason text changes, so a state repeated every frame logs once.
    /// </summary>
    private static void NoteLocalState(string why)
    {
        if (why == s_localState) return;
        s_localState = why;
        EasyBakeLog.Info("[Indirect] local light shadows " + why);
    }

    #region Integrity check
    // IndirectIntegrityCheck (on by default): once a second EBM reads back the indirect args of every view and a rolling window of 8,192 instance slots from the GPU and compares them with what it uploaded; a mismatch logs an Error with the frame and the first bad values.
    private static bool IntegrityOn => BelriNiaPlugin.IndirectIntegrityCheck == null || BelriNiaPlugin.IndirectIntegrityCheck.Value;
    /// <summary>
    /// Unlike IntegrityOn, a missing config entry leaves this off.
    /// </summary>
    private static bool DriftSlow => BelriNiaPlugin.IndirectMeshDriftSlow != null && BelriNiaPlugin.IndirectMeshDriftSlow.Value;

    // Mesh drift check: 64 batches a tick on a rolling cursor compare the live mesh's vertex count and submesh (index count, start index, base vertex) with the batch's args; when something no longer matches, the batch's bounds, rows and args are rewritten. No GPU readback involved.
    private static void MeshDriftTick(int nb)
    {
        // s_msCursor persists between ticks. With nb 150, the first tick probes batches 0 to 63,
        // the second 64 to 127, and the third 128 to 149 then wraps to 0 to 41.
        if (nb == 0 || s_argsBuf == null) return;
        for (int probe = 0; probe < 64 && probe < nb; probe++)
        {
            if (s_msCursor >= nb) s_msCursor = 0;
            int b = s_msCursor++;
            Batch x = s_batches[b];
            if (x.Mesh == null || x.Count <= 0) continue;
            // a indexes the batch's view-0 row in s_args; words 0, 2 and 3 hold the index count,
            // start index and base vertex, the same labels OnArgs uses.
            int a = b * ArgWords;
            if (a + 3 >= s_args.Length) continue;
            try
            {
                int subs = x.Mesh.subMeshCount;
                if (subs <= 0) continue;
                // A lost submesh is read through a clamped index so GetSubMesh gets a valid
                // argument, and it always counts as drift.
                bool lost = x.SubMesh >= subs;
                SubMeshDescriptor dsc = x.Mesh.GetSubMesh(Mathf.Clamp(x.SubMesh, 0, subs - 1));
                // counts match and the args hold what the mesh currently gives = nothing to do.
                if (!lost && x.Mesh.vertexCount == x.VertCount
                    && (int)s_args[a] == dsc.indexCount
                    && (int)s_args[a + 2] == dsc.indexStart
                    && (int)s_args[a + 3] == dsc.baseVertex) continue;
                // Every heal is counted; only the first is logged as an Error.
                s_msHealed++;
                if (!s_msSaid)
                {
                    s_msSaid = true;
                    EasyBakeLog.Error($"[Integrity] MESH CHANGED UNDER A BATCH at frame {Time.frameCount}: '{x.Mesh.name}' submesh {x.SubMesh}: args had count {s_args[a]} start {s_args[a + 2]} base {s_args[a + 3]}, the mesh now has count {dsc.indexCount} start {dsc.indexStart} base {dsc.baseVertex}, {x.Mesh.vertexCount} vertices (was {x.VertCount}){(lost ? ", submesh gone" : "")}; rows + bounds rewritten (CPU cells refresh at the next layout). Later ones are counted on the [Integrity] line.");
                }
                // The batch's row is uploaded from s_args for every view at row v * s_batchCap +
                // b, and its GPU batch entry is re-sent if the buffer holds it.
                x.LocalBounds = dsc.bounds;
                WriteBatchRows(b);
                for (int v = 0; v < Views; v++)
                {
                    int off = (v * s_batchCap + b) * ArgWords;
                    s_argsBuf.SetData(s_args, off, off, ArgWords);
                }
                if (s_batchBuf != null && b < s_gpuBatches.Length) s_batchBuf.SetData(s_gpuBatches, b, b, 1);
            }
            catch (Exception ex) { EasyBakeLog.Debug("[Integrity] mesh drift check skipped a batch: " + ex.Message); }
        }
    }

    /// <summary>
    /// Per-frame entry for every check; with DriftSlow on, the drift check runs at most every 0.1
    /// s, otherwise every tick.
    /// </summary>
    private static void IntegrityTick(int nb)
    {
        if (!Active || s_argsBuf == null || s_instBuf == null) return;
        // The mesh drift and content checks run whether or not IndirectIntegrityCheck is on.
        if (!DriftSlow || Time.unscaledTime >= s_driftNext)
        {
            s_driftNext = Time.unscaledTime + 0.1f;
            MeshDriftTick(nb);
        }
        MeshContentTick(nb);
        MeshFullTick();
        // Only the GPU readbacks and the looks check below depend on IndirectIntegrityCheck.
        if (!IntegrityOn) return;
        if (!s_icSaidOn)
        {
            s_icSaidOn = true;
            EasyBakeLog.Info("[Integrity] on: EBM's indirect args (every 1 s) and instance matrices (8,192 slots a second, rolling) are read back from the GPU and compared with what EBM uploaded; a mismatch logs an Error with the frame");
        }
        float now = Time.unscaledTime;
        // s_args is copied at request time so the reply is compared with what was uploaded then;
        // s_icArgsCap remembers the capacity so OnArgs can discard a reply after a grow. If
        // s_batchCap were 1024 and Views 8, with five-word rows, 8192 rows and 40960 words, 163840
        // bytes, would be read.
        if (!s_icArgsPending && now >= s_icNextArgs && nb > 0)
        {
            s_icNextArgs = now + 1f;
            int rows = s_batchCap * Views;
            int n = rows * ArgWords;
            if (n <= s_args.Length && n <= s_argsBuf.count)
            {
                if (s_icArgsExpect.Length < n) s_icArgsExpect = new uint[n];
                Array.Copy(s_args, s_icArgsExpect, n);
                s_icArgsRows = rows;
                s_icArgsCap = s_batchCap;
                s_icArgsPending = true;
                // The buffer is captured so the callback can tell whether s_argsBuf was replaced
                // meanwhile.
                GraphicsBuffer args = s_argsBuf;
                AsyncGPUReadback.Request(args, n * 4, 0, r => OnArgs(r, args));
            }
        }
        // The looks check also runs once a second, but not while compaction is in flight.
        if (now >= s_icNextLooks && !CompactInFlight) { s_icNextLooks = now + 1f; IndirectLooks.IntegrityTick(s_high); }
        // The window rolls over the used range. With s_high 20000, successive seconds read slots 0
        // to 8191, 8192 to 16383 and 16384 to 19999 (3616 slots), then start again at 0.
        if (!s_icInstPending && now >= s_icNextInst && s_high > 0 && s_high <= s_inst.Length && s_high <= s_instBuf.count)
        {
            s_icNextInst = now + 1f;
            if (s_icInstStart >= s_high) s_icInstStart = 0;
            int n = Mathf.Min(8192, s_high - s_icInstStart);
            // The expectation array is grown once to the full 8192 so later windows fit.
            if (s_icInstExpect.Length < n) s_icInstExpect = new GpuInstance[8192];
            Array.Copy(s_inst, s_icInstStart, s_icInstExpect, 0, n);
            s_icInstHigh = n;
            s_icInstBase = s_icInstStart;
            // The dirty range at request time is kept so OnInst skips slots that were being
            // rewritten.
            s_icSkipMin = s_dirtyMin;
            s_icSkipMax = s_dirtyMax;
            s_icInstPending = true;
            s_icInstStart += n;
            int elemSize = Marshal.SizeOf<GpuInstance>();
            GraphicsBuffer buf = s_instBuf;
            AsyncGPUReadback.Request(buf, n * elemSize, s_icInstBase * elemSize, r => OnInst(r, buf));
        }
        if (now >= s_icNextSay)
        {
            // s_icNextSay is 0 at first, so the first pass prints nothing and only sets the 30 s
            // timer; the counters reset each time.
            if (s_icNextSay > 0f && EasyBakeLog.DebugOn())
                EasyBakeLog.Debug($"[Integrity] 30 s: args checks {s_icArgsChecks} ({s_icArgsBad} with a mismatch), instance checks {s_icInstChecks} ({s_icInstBad} with a mismatch), looks checks {IndirectLooks.s_icChecks} ({IndirectLooks.s_icBad} with a mismatch); last layout frame {s_lastLayoutFrame}, last grow frame {s_lastGrowFrame}; mesh-changed batches healed {s_msHealed}; {MeshContentLine()}; bad instances not drawn {s_badInst}");
            s_icNextSay = now + 30f;
            s_icArgsChecks = s_icArgsBad = s_icInstChecks = s_icInstBad = 0;
        }
    }

    /// <summary>
    /// Pending is cleared first so a new request can go out even when this reply is discarded, as
    /// it is on error, a replaced buffer or a changed capacity. Word 1 of each row is skipped. Only
    /// the first mismatch ever is logged; later ones only raise the counters.
    /// </summary>
    private static void OnArgs(AsyncGPUReadbackRequest r, GraphicsBuffer buf)
    {
        s_icArgsPending = false;
        if (r.hasError || buf != s_argsBuf || s_icArgsCap != s_batchCap) return;
        var got = r.GetData<uint>();
        int bad = 0, firstRow = -1, firstWord = -1;
        uint exp = 0, g = 0;
        int n = Mathf.Min(got.Length, s_icArgsRows * ArgWords);
        for (int i = 0; i < n; i++)
        {
            if (i % 5 == 1) continue; // instance count: not compared.
            if (got[i] != s_icArgsExpect[i])
            {
                if (firstRow < 0) { firstRow = i / 5; firstWord = i % 5; exp = s_icArgsExpect[i]; g = got[i]; }
                bad++;
            }
        }
        s_icArgsChecks++;
        if (bad == 0) return;
        s_icArgsBad++;
        if (!s_icArgsSaid)
        {
            s_icArgsSaid = true;
            // Rows are laid out view by view, so with s_icArgsCap 1024 row 2050 is view 2, batch
            // 2.
            int sv = firstRow / Mathf.Max(1, s_icArgsCap), sb = firstRow % Mathf.Max(1, s_icArgsCap);
            string m = sb < s_batches.Count && s_batches[sb].Mesh != null ? s_batches[sb].Mesh.name : "?";
            // Word 1 is never compared, so the default arm names word 4.
            string what = firstWord switch { 0 => "index count", 2 => "start index", 3 => "base vertex", _ => "start instance" };
            EasyBakeLog.Error($"[Integrity] ARGS MISMATCH at frame {Time.frameCount}: {bad} word(s) differ; first row {firstRow} (view {sv}, batch {sb} '{m}') word {firstWord} ({what}): expected {exp}, GPU has {g}. Last layout frame {s_lastLayoutFrame}, last grow frame {s_lastGrowFrame}, same-frame cascades {(s_cascSeparate ? "on" : "off")}");
        }
    }

    /// <summary>
    /// Each read slot is s_icInstBase + i. Slots in the dirty range captured at request time and
    /// slots with no owning batch in s_instBatch are skipped; only O0 to O2 and W0 to W2 are
    /// compared, and only the first mismatch ever is logged.
    /// </summary>
    private static void OnInst(AsyncGPUReadbackRequest r, GraphicsBuffer buf)
    {
        s_icInstPending = false;
        if (r.hasError || buf != s_instBuf) return;
        var got = r.GetData<GpuInstance>();
        int n = Mathf.Min(got.Length, s_icInstHigh);
        int bad = 0, firstSlot = -1;
        GpuInstance exp = default, g = default;
        for (int i = 0; i < n; i++)
        {
            int slot = s_icInstBase + i;
            if (slot >= s_icSkipMin && slot <= s_icSkipMax) continue; // the dirty range is being rewritten: not compared.
            if (slot >= s_instBatch.Length || s_instBatch[slot] == 0) continue; // no batch owns this slot: not compared.
            var e = s_icInstExpect[i];
            var h = got[i];
            if (e.O0 != h.O0 || e.O1 != h.O1 || e.O2 != h.O2 || e.W0 != h.W0 || e.W1 != h.W1 || e.W2 != h.W2)
            {
                if (firstSlot < 0) { firstSlot = slot; exp = e; g = h; }
                bad++;
            }
        }
        s_icInstChecks++;
        if (bad == 0) return;
        s_icInstBad++;
        if (!s_icInstSaid)
        {
            s_icInstSaid = true;
            EasyBakeLog.Error($"[Integrity] INSTANCE MISMATCH at frame {Time.frameCount}: {bad} slot(s) of {n} differ; first slot {firstSlot}: expected O {exp.O0} {exp.O1} {exp.O2} W {exp.W0} {exp.W1} {exp.W2}, GPU has O {g.O0} {g.O1} {g.O2} W {g.W0} {g.W1} {g.W2}. Last layout frame {s_lastLayoutFrame}, last grow frame {s_lastGrowFrame}, same-frame cascades {(s_cascSeparate ? "on" : "off")}");
        }
    }

    // IndirectMeshContentCheck (on by default): samples each batch mesh's GPU vertex and index buffers in 4 KB windows that walk the buffer over time, one mesh at a time, and hashes them.
    private static bool MeshContentOn => BelriNiaPlugin.IndirectMeshContentCheck == null || BelriNiaPlugin.IndirectMeshContentCheck.Value;

    /// <summary>
    /// Samples at most one mesh every RxBias seconds: the cursor walks forward from where it
    /// stopped and samples the first batch with a live mesh that is not marked unreadable. A sample
    /// still pending after 5 s is dropped and counted as failed.
    /// </summary>
    private static void MeshContentTick(int nb)
    {
        if (!MeshContentOn || nb == 0) return;
        float now = Time.unscaledTime;
        if (s_mcPending)
        {
            if (now - s_mcPendingSince < 5f) return; // a sample still pending after 5 s is dropped and counted as failed.
            DisposePending();
            s_mcFailed++;
        }
        if (now < s_mcNext) return;
        s_mcNext = now + RxBias;
        if (!s_mcSaidOn)
        {
            s_mcSaidOn = true;
            EasyBakeLog.Info($"[Integrity] mesh content check on: each batch mesh's GPU vertex + index buffers are sampled in 4 KB windows that walk the buffer over time, and hashed; a change under EBM's draws logs an Error with the mesh name");
        }
        for (int probe = 0; probe < nb; probe++)
        {
            if (s_mcCursor >= nb) s_mcCursor = 0;
            Batch b = s_batches[s_mcCursor++];
            if (b.Mesh == null || b.Count <= 0 || s_mcUnreadable.Contains(b.Mesh.GetInstanceID())) continue;
            Sample(b.Mesh);
            break;
        }
    }

    /// <summary>
    /// Releases the vertex and index buffers taken from the mesh and clears the pending flag.
    /// </summary>
    private static void DisposePending()
    {
        s_mcV?.Dispose();
        s_mcI?.Dispose();
        s_mcI = null;
        s_mcV = null;
        s_mcPending = false;
    }

    /// <summary>
    /// Each window is up to 4096 bytes rounded down to a multiple of 4, placed at (bytes - n) * win
    /// / 7, so window 0 sits at the start and window 7 at the end. For example vBytes 40000 and n
    /// 4096 put window 3 at 35904 * 3 / 7 = 15387, rounded down to 15384.
    /// </summary>
    private static void Sample(Mesh mesh)
    {
        int id = mesh.GetInstanceID();
        try
        {
            s_mcV = mesh.GetVertexBuffer(0);
            s_mcI = mesh.GetIndexBuffer();
            // Missing buffers or empty windows mark the mesh unreadable, so MeshContentTick skips
            // it from then on.
            if (s_mcV == null || s_mcI == null) { DisposePending(); s_mcUnreadable.Add(id); s_mcFailed++; return; }
            int vBytes = s_mcV.count * s_mcV.stride, iBytes = s_mcI.count * s_mcI.stride;
            int n = Mathf.Min(4096, vBytes) & ~3, m = Mathf.Min(4096, iBytes) & ~3;
            if (n <= 0 || m <= 0) { DisposePending(); s_mcUnreadable.Add(id); s_mcFailed++; return; }
            // Each sample of a mesh moves on to the next of 8 windows spread over the buffer.
            if (!s_mcLap.TryGetValue(id, out int lap)) lap = 0;
            int win = lap % 8;
            int vOff = (int)((long)(vBytes - n) * win / 7) & ~3, iOff = (int)((long)(iBytes - m) * win / 7) & ~3;
            // The key combines mesh and window, so each of the 8 windows keeps its own vertex and
            // index hash.
            long key = ((long)id << 8) | (uint)win;
            if (vOff + n > vBytes) vOff = (vBytes - n) & ~3; // the request stays inside the buffer.
            if (iOff + m > iBytes) iOff = (iBytes - m) & ~3;
            s_mcLap[id] = lap + 1;
            s_mcPending = true;
            s_mcPendingSince = Time.unscaledTime;
            var mm = mesh;
            ulong hh = 0, hi = 0;
            // Both readbacks decrement left; Done runs once, after the second reply, and fails the
            // sample if either reply had an error.
            int left = 2;
            bool failed = false;
            AsyncGPUReadback.Request(s_mcV, n, vOff, r => { if (r.hasError) failed = true; else hh = Hash64(r.GetData<byte>()); if (--left == 0) Done(); });
            AsyncGPUReadback.Request(s_mcI, m, iOff, r => { if (r.hasError) failed = true; else hi = Hash64(r.GetData<byte>()); if (--left == 0) Done(); });
            void Done()
            {
                DisposePending();
                if (failed) { s_mcFailed++; return; }
                s_mcChecks++;
                if (s_mcHash.TryGetValue(key, out var p0) && p0 == hh && s_mcInd.TryGetValue(key, out var i0) && i0 == hi) return; // this window is unchanged since it was last sampled.
                bool seen = s_mcHash.ContainsKey(key);
                s_mcHash[key] = hh;
                s_mcInd[key] = hi;
                if (!seen) return; // first sample of this window: it becomes the baseline.
                s_mcChanged++;
                Dirty.Fire((mm, id, null, null)); // marking the mesh re-runs EBM's peeks on the next render
                // A changed mesh is taken off the unreadable set so it keeps being sampled.
                s_mcUnreadable.Remove(id);
                EasyBakeLog.Error($"[Integrity] mesh content changed '{mm.name}' instance {id}: marked dirty for a rebuild");
            }
        }
        catch (Exception e)
        {
            // Any exception while taking the buffers or requesting the readbacks marks the mesh
            // unreadable.
            DisposePending();
            s_mcUnreadable.Add(id);
            s_mcFailed++;
            EasyBakeLog.Debug($"[Integrity] mesh content sample skipped ({mesh.name}): {e.Message}");
        }
    }

    // Summary for the 30 s [Integrity] line.
    internal static string MeshContentLine() => $"mesh content checks {s_mcChecks} (4 KB windows walking each buffer; {s_mcChanged} changed, {s_mcUnreadable.Count} mesh(es) unreadable), {s_mcHash.Count} mesh(es) sampled";
    #endregion

    #region Bisect
    // IndirectMeshBisect: finds a faulty batch by hiding half of the suspects at a time. "start" hides the second half, the answer (stays / gone) keeps the half that is to blame, until one batch remains; found batches stay hidden while "next" searches the rest, and "off" draws everything again.
    private static bool BisectHides(Batch b) => s_bisectHidden != null && b.Index < s_bisectHidden.Length && s_bisectHidden[b.Index];

    /// <summary>
    /// Returns the lines to show the user and changes hidden state. "off" clears everything;
    /// "start" and "next" rebuild the suspects from live batches not already found, "start" also
    /// forgetting earlier finds. With 10 suspects, 5 stay drawn and 5 are hidden; "gone" keeps the
    /// hidden 5 (2 drawn, 3 hidden), "stays" then keeps 2 (1 and 1), and "gone" leaves one batch,
    /// reported as FOUND.
    /// </summary>
    internal static IEnumerable<string> BisectCommand(string word)
    {
        var say = new List<string>();
        if (word == "off")
        {
            s_bisectHidden = null; s_bisectHiddenList = null; s_bisectShown = null; s_bisectSuspects = null;
            s_bisectFound.Clear();
            s_bisectAtFound = false;
            s_bindingsDirty = true;
            say.Add("[Bisect] off: everything is drawn again.");
            return say;
        }
        if (word == "start" || word == "next")
        {
            if (word == "start") s_bisectFound.Clear();
            s_bisectSuspects = new List<int>();
            for (int i = 0; i < s_batches.Count; i++)
            {
                if (s_batches[i].Count <= 0 || s_batches[i].Mesh == null) continue;
                if (s_bisectFound.Contains(i)) continue;
                s_bisectSuspects.Add(i);
            }
            if (s_bisectSuspects.Count == 0) { say.Add("[Bisect] no live batches left: is IndirectRenderer on?"); return say; }
            if (s_bisectFound.Count > 0) say.Add($"[Bisect] {s_bisectFound.Count} found batch(es) stay hidden.");
            SplitSuspects(say);
            return say;
        }
        if (s_bisectSuspects == null) { say.Add("Usage: ebm_bisect start | stays | gone | next | off"); return say; }
        // After a find, stays and gone only give advice; "next" or "off" moves on.
        if (s_bisectAtFound && (word == "stays" || word == "gone")) { say.Add(word == "gone" ? $"[Bisect] Stretch gone with {s_bisectFound.Count} batch(es) hidden: those are all of them. 'ebm_bisect off' draws everything." : "[Bisect] It stays, so more batches are bad: 'ebm_bisect next' searches the rest with the found ones hidden."); return say; }
        // "stays" means the hidden half did not matter, so the drawn half remains suspect; "gone"
        // keeps the hidden half.
        if (word == "stays") s_bisectSuspects = s_bisectShown;
        else if (word == "gone") s_bisectSuspects = s_bisectHiddenList;
        else { say.Add("Usage: ebm_bisect start | stays | gone | next | off"); return say; }
        if (s_bisectSuspects.Count <= 1)
        {
            say.Add(s_bisectSuspects.Count == 1 ? "[Bisect] FOUND: " + DescribeBatch(s_bisectSuspects[0]) : "[Bisect] no suspects left: the answers did not fit one batch (is it more than one?). 'ebm_bisect off' draws everything.");
            if (s_bisectSuspects.Count == 1) s_bisectFound.Add(s_bisectSuspects[0]);
            // Only found batches are hidden now, so the user can check whether they account for
            // everything.
            s_bisectHidden = new bool[s_batches.Count];
            foreach (int i in s_bisectFound) s_bisectHidden[i] = true;
            s_bindingsDirty = true;
            s_bisectAtFound = true;
            say.Add($"[Bisect] {s_bisectFound.Count} found batch(es) hidden now. Look: 'ebm_bisect gone' if the stretch went, 'ebm_bisect stays' if not; 'ebm_bisect next' searches the rest.");
            // Both lists point to one empty list; the at-found state handles stays and gone until
            // "next" or "off".
            s_bisectShown = s_bisectHiddenList = new List<int>();
            return say;
        }
        SplitSuspects(say);
        return say;
    }

    // Hides the second half of the suspects (and the found batches) and logs the names of both halves.
    private static void SplitSuspects(List<string> say)
    {
        // The first half stays drawn and the rest, plus every found batch, is hidden; an odd count
        // hides one more than it draws. Each half's name list is cut at 400 entries.
        int half = s_bisectSuspects.Count / 2, n = s_batches.Count;
        s_bisectShown = s_bisectSuspects.Take(half).ToList();
        s_bisectHiddenList = s_bisectSuspects.Skip(half).ToList();
        s_bisectHidden = new bool[n];
        foreach (int i in s_bisectHiddenList) s_bisectHidden[i] = true;
        foreach (int i in s_bisectFound) s_bisectHidden[i] = true;
        s_bisectAtFound = false;
        s_bindingsDirty = true;
        say.Add($"[Bisect] {s_bisectSuspects.Count} suspect batches: {s_bisectHiddenList.Count} hidden, {s_bisectShown.Count} still drawn. Look, then 'ebm_bisect stays' or 'ebm_bisect gone'.");
        EasyBakeLog.Info("[Bisect] hidden: " + string.Join(", ", s_bisectHiddenList.Take(400).Select(NameOf).ToArray()));
        EasyBakeLog.Info("[Bisect] still drawn: " + string.Join(", ", s_bisectShown.Take(400).Select(NameOf).ToArray()));
    }

    /// <summary>
    /// Short label: mesh name, submesh after '#', and instance count after 'x'.
    /// </summary>
    private static string NameOf(int i)
    {
        Batch b = s_batches[i];
        return (b.Mesh != null ? b.Mesh.name : "?") + "#" + b.SubMesh + " x" + b.Count;
    }

    private static string DescribeBatch(int i)
    {
        var b = s_batches[i];
        string m = b.Mesh != null ? b.Mesh.name : "(destroyed)";
        return $"'{m}' submesh {b.SubMesh}, material '{(b.Material != null ? b.Material.name : "?")}', {b.Count} instance(s), world bounds centre {b.World.center:F0} size {b.World.size:F0}, largest scale {b.MaxScale:0.###}; {HowBuilt(i)}";
    }
    #endregion
}
