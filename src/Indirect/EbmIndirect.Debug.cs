using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        private static readonly Dictionary<long, ulong> s_mcInd = new();
        private static readonly int IdPixelShave = Shader.PropertyToID("_EbmPixelShave");

        // IndirectGpuMeshValidator: a lap every LapSeconds reads each batch mesh back from the GPU and checks it (Validate).
        internal static bool ValidatorOn => BelriNiaPlugin.IndirectGpuMeshValidator != null && BelriNiaPlugin.IndirectGpuMeshValidator.Value;
        private static bool VertexDebugOn => BelriNiaPlugin.IndirectVertexDebug != null && BelriNiaPlugin.IndirectVertexDebug.Value;

        // FNV-1a over bytes, the same seed and prime as ContentHash.
        private static ulong Hash64(NativeArray<byte> data)
        {
            ulong h = 1469598103934665603ul;
            for (int i = 0; i < data.Length; i++)
                h = (h ^ data[i]) * 1099511628211ul;
            return h;
        }

        // A read's size in KB for the [RawProbe] line, or why there is none.
        private static string kb(GpuRead r) =>
            r == null || r.Error != null ? DescribeRead(r) : $"{r.Hash:X16} ({(r.Vertex.Length + r.Index.Length + 1023) / 1024} KB)";

        // Each bad mesh is named once a tag; later finds only count.
        private static void NameBad(Mesh mesh, string tag, string why)
        {
            if (mesh == null || !s_gvNamed.Add(mesh.GetInstanceID() + "|" + tag)) return;
            EasyBakeLog.Error($"[GpuValidator] BAD {tag}: mesh '{mesh.name}' id {mesh.GetInstanceID()}, {mesh.vertexCount} verts: {why}");
        }

        // Reads vertex stream 0 and the index buffer back from the GPU; done gets one GpuRead, from the readback
        // callbacks or at once when nothing could be requested. Data past MaxValidatorBytes is not read.
        private static void ReadGpuData(Mesh mesh, Action<GpuRead> done)
        {
            var read = new GpuRead { VertexCount = mesh.vertexCount, Format = mesh.indexFormat };
            GraphicsBuffer vb = null, ib = null;
            bool queued = false;
            try
            {
                if (!mesh.HasVertexAttribute(VertexAttribute.Position)) { read.Error = "no position"; done(read); return; }
                read.Stride = mesh.GetVertexBufferStride(0);
                read.Offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
                vb = mesh.GetVertexBuffer(0);
                ib = mesh.GetIndexBuffer();
                if (vb == null || ib == null) { vb?.Dispose(); ib?.Dispose(); read.Error = "no GPU buffer"; done(read); return; }
                if ((long)vb.count * vb.stride + (long)ib.count * ib.stride > MaxValidatorBytes)
                { vb.Dispose(); ib.Dispose(); read.Error = $"over {MaxValidatorBytes >> 20} MB"; done(read); return; }
                // The hash is whole only when both halves landed; the data is kept even when the position is another format.
                bool odd = mesh.GetVertexAttributeStream(VertexAttribute.Position) != 0
                    || mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32
                    || mesh.GetVertexAttributeDimension(VertexAttribute.Position) != 3;
                GraphicsBuffer v = vb, ix = ib;
                ulong hv = 0, hi = 0;
                int left = 2;
                void Land()
                {
                    if (--left > 0) return;
                    v.Dispose();
                    ix.Dispose();
                    read.Hash = hv * 1099511628211ul ^ hi;
                    if (read.Error == null && (read.Vertex == null || read.Index == null)) read.Error = "readback failed";
                    if (read.Error == null && odd) read.Error = "position is not Float32x3";
                    done(read);
                }
                AsyncGPUReadback.Request(v, r => { if (!r.hasError) { var d = r.GetData<byte>(); hv = Hash64(d); read.Vertex = d.ToArray(); } Land(); });
                queued = true;
                AsyncGPUReadback.Request(ix, r => { if (!r.hasError) { var d = r.GetData<byte>(); hi = Hash64(d); read.Index = d.ToArray(); } Land(); });
            }
            catch (Exception e)
            {
                if (queued) return;
                vb?.Dispose();
                ib?.Dispose();
                read.Error = e.Message;
                done(read);
            }
        }

        // One mesh read at a time; a lap queues every batch mesh once and checks the batch args, and its end logs the counts.
        private static void GpuValidatorTick()
        {
            if (!ValidatorOn || !Active) return;
            float now = Time.unscaledTime;
            if (s_gvBusy)
            {
                if (now - s_gvBusySince < StuckSeconds) return;
                // A read that never answered is dropped; its late answer is ignored by the generation.
                s_gvBusy = false;
                s_gvGeneration++;
                s_gvNull++;
            }
            if (s_gvQueue.Count == 0)
            {
                if (s_gvLapOpen)
                {
                    s_gvLapOpen = false;
                    string line = $"[GpuValidator] lap {s_gvLap}: {s_gvChecked} mesh(es) read, {s_gvBad} bad, {s_gvChanged} changed since the first read, {s_gvNull} unreadable, {s_gvOtherFormat} not Float32x3, {s_gvCompared} compared with the CPU copy, {s_gvRangeOnly} range checks only, {s_gvArgsChecked} batch args rows matched";
                    if (s_gvBad > 0) EasyBakeLog.Warn(line); else EasyBakeLog.Info(line);
                }
                if (now < s_gvNextLap) return;
                s_gvNextLap = now + LapSeconds;
                s_gvLap++;
                s_gvLapOpen = true;
                s_gvChecked = s_gvBad = s_gvNull = s_gvChanged = s_gvOtherFormat = s_gvCompared = s_gvRangeOnly = s_gvArgsChecked = 0;
                var seen = new HashSet<int>();
                foreach (Batch b in s_batches)
                    if (b.Mesh != null && b.Count > 0 && seen.Add(b.Mesh.GetInstanceID())) s_gvQueue.Enqueue(b.Mesh);
                CheckBatchLayout();
                return;
            }
            Mesh mesh = s_gvQueue.Dequeue();
            if (mesh == null) return;
            s_gvBusy = true;
            s_gvBusySince = now;
            int gen = s_gvGeneration;
            ReadGpuData(mesh, read =>
            {
                if (gen != s_gvGeneration) return;
                s_gvBusy = false;
                if (mesh != null) Validate(mesh, read);
            });
        }

        // The whole GPU data of each batch mesh, hashed once as its baseline (ebm_meshhash compares against it).
        private static void MeshFullQueue(Mesh mesh)
        {
            if (mesh == null || !s_mfQueued.Add(mesh.GetInstanceID())) return;
            s_mfQueue.Enqueue(mesh);
        }

        // One mesh at a time, while IndirectMeshContentCheck is on or an ebm_meshhash pass is waiting for its report.
        private static void MeshFullTick()
        {
            if (!MeshContentOn && !s_mfReport) return;
            float now = Time.unscaledTime;
            if (s_mfBusy)
            {
                if (now - s_mfSince < StuckSeconds) return;
                s_mfBusy = false;
                s_mfGeneration++;
            }
            if (s_mfQueue.Count == 0)
            {
                if (!s_mfReport) return;
                s_mfReport = false;
                string line = $"[MeshHash] done: {s_mfCompared} mesh(es) compared with their baseline, {s_mfBaselined} new baseline(s), {s_mfChanged.Count} changed, {s_mfUnreadable.Count} unreadable"
                    + (s_mfChanged.Count > 0 ? ": " + string.Join("; ", s_mfChanged.GetRange(0, Mathf.Min(20, s_mfChanged.Count))) : "");
                if (s_mfChanged.Count > 0) EasyBakeLog.Warn(line); else EasyBakeLog.Info(line);
                return;
            }
            Mesh mesh = s_mfQueue.Dequeue();
            if (mesh == null) return;
            int id = mesh.GetInstanceID();
            s_mfQueued.Remove(id);
            if (s_mfUnreadable.Contains(id)) return;
            s_mfBusy = true;
            s_mfSince = now;
            int gen = s_mfGeneration;
            string name = mesh.name;
            ReadGpuData(mesh, read =>
            {
                if (gen != s_mfGeneration) return;
                s_mfBusy = false;
                if (read.Vertex == null || read.Index == null) { s_mfUnreadable.Add(id); return; }
                if (!s_mfBase.TryGetValue(id, out ulong was)) { s_mfBase[id] = read.Hash; s_mfBaselined++; return; }
                s_mfCompared++;
                if (was == read.Hash) return;
                s_mfChanged.Add($"'{name}' id {id} {was:X16} now {read.Hash:X16}");
                EasyBakeLog.Error($"[MeshHash] mesh '{name}' id {id}: its whole GPU data differs from the baseline ({was:X16} now {read.Hash:X16})");
            });
        }

        internal static string MeshHashCommand(bool rebase)
        {
            if (rebase) s_mfBase.Clear();
            s_mfCompared = s_mfBaselined = 0;
            s_mfChanged.Clear();
            s_mfUnreadable.Clear();
            foreach (Batch b in s_batches) if (b.Count > 0) MeshFullQueue(b.Mesh);
            s_mfReport = true;
            return $"[MeshHash] {s_mfQueue.Count} batch mesh(es) queued to {(rebase ? "take a new baseline" : "re-hash against the baseline")} ({s_mfBase.Count} baselined now){(Active ? "" : "; the indirect renderer is off, nothing is read until it runs")}; the result follows in the log.";
        }

        // How a batch was built: LOD, shadows, layout, and the material's vertex-moving values.
        private static string HowBuilt(int i)
        {
            Batch b = s_batches[i];
            var sb = new StringBuilder(b.LodPerInstance ? "LOD per instance" : b.StartHeight >= float.MaxValue && b.EndHeight <= 0f ? "no LOD range" : $"LOD {b.StartHeight:0.###} to {b.EndHeight:0.###}{(b.LodLast ? " (last level)" : "")}");
            sb.Append($", shadows {b.Shadows}, layer {b.Layer}, {b.VertCount} vertices when built, {b.Capacity} slots at {b.VisibleOffset}");
            Material m = b.Material;
            if (m == null) return sb.ToString();
            sb.Append($", shader '{(m.shader != null ? m.shader.name : "?")}'");
            foreach (string p in s_shaderValues) if (m.HasProperty(p)) sb.Append($" {p} {m.GetFloat(p):0.###}");
            return sb.ToString();
        }

        // The args row of view 0 against the live mesh: null when they agree.
        private static string ArgsVsMesh(int i)
        {
            Batch b = s_batches[i];
            if (b.Mesh == null) return "mesh destroyed";
            if (b.SubMesh >= b.Mesh.subMeshCount) return $"submesh gone (the mesh has {b.Mesh.subMeshCount})";
            SubMeshDescriptor d = b.Mesh.GetSubMesh(b.SubMesh);
            int a = i * ArgWords;
            if (a + 3 >= s_args.Length) return "no args row";
            if (s_args[a] == d.indexCount && s_args[a + 2] == d.indexStart && (int)s_args[a + 3] == d.baseVertex && b.Mesh.vertexCount == b.VertCount) return null;
            return $"args count {s_args[a]} start {s_args[a + 2]} base {(int)s_args[a + 3]} for {b.VertCount} vertices, the mesh now {d.indexCount} {d.indexStart} {d.baseVertex}, {b.Mesh.vertexCount} vertices";
        }

        internal static string DumpBatches()
        {
            var sb = new StringBuilder();
            int live = 0, differ = 0;
            for (int i = 0; i < s_batches.Count; i++)
            {
                if (s_batches[i].Count <= 0) continue;
                live++;
                string vs = ArgsVsMesh(i);
                if (vs != null) differ++;
                sb.Append(i).Append(": ").Append(DescribeBatch(i)).Append("; ").AppendLine(vs ?? "args match the mesh");
            }
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "EbmBatches_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            File.WriteAllText(path, sb.ToString());
            return $"[Batches] {live} live batch(es) of {s_batches.Count}, {differ} differ from Unity's mesh now; written to {path}";
        }

        // Reads one batch's 15 args rows, its GPU row and up to InstWindow of its instance slots back and compares them
        // with what EBM holds now; the verdict is logged when the three reads land.
        internal static string BatchRead(string arg)
        {
            int i;
            if (arg == null)
            {
                if (s_bisectFound.Count == 0) return "[BatchRead] no batch given and no ebm_bisect FOUND yet: ebm_batchread <batch index>";
                i = s_bisectFound[s_bisectFound.Count - 1];
            }
            else if (!int.TryParse(arg, out i)) return "[BatchRead] not a batch index: " + arg;
            if (i < 0 || i >= s_batches.Count) return $"[BatchRead] batch {i} is out of range: there are {s_batches.Count} batch(es)";
            if (s_argsBuf == null || s_batchBuf == null || s_instBuf == null || i >= s_gpuBatches.Length) return "[BatchRead] the indirect buffers are not built: is IndirectRenderer on?";
            int words = Views * s_batchCap * ArgWords;
            if (words > s_args.Length || words > s_argsBuf.count) return "[BatchRead] the args buffer is not laid out yet";
            uint[] args = (uint[])s_args.Clone();
            GpuBatch row = s_gpuBatches[i];
            int lo = -1, hi = -1;
            for (int s = 0; s < s_high && s < s_instBatch.Length; s++)
                if (s_instBatch[s] == (uint)i + 1) { if (lo < 0) lo = s; hi = s; }
            int n = lo < 0 ? 0 : Mathf.Min(Mathf.Min(hi - lo + 1, InstWindow), s_instBuf.count - lo);
            var inst = new GpuInstance[Mathf.Max(n, 0)];
            var mine = new bool[inst.Length];
            for (int k = 0; k < inst.Length; k++) { inst[k] = s_inst[lo + k]; mine[k] = s_instBatch[lo + k] == (uint)i + 1; }
            int epoch = Epoch, cap = s_batchCap, left = n > 0 ? 3 : 2;
            var say = new List<string>();
            void Land()
            {
                if (--left > 0) return;
                if (epoch != Epoch || cap != s_batchCap) { EasyBakeLog.Info($"[BatchRead] batch {i}: the layout changed while reading; try again"); return; }
                string vs = ArgsVsMesh(i);
                if (vs != null) say.Add("EBM's args against Unity's mesh: " + vs);
                string verdict = say.Count == 0 ? "GPU matches EBM's data" : "MISMATCH: " + string.Join("; ", say);
                string line = $"[BatchRead] batch {i} {NameOf(i)}: {verdict} (15 args rows, GPU row, {n} slot(s) from {lo})";
                if (say.Count > 0) EasyBakeLog.Error(line); else EasyBakeLog.Info(line);
            }
            AsyncGPUReadback.Request(s_argsBuf, words * 4, 0, r =>
            {
                if (r.hasError) say.Add("args read failed");
                else
                {
                    var got = r.GetData<uint>();
                    for (int v = 0; v < Views; v++)
                        for (int w = 0; w < ArgWords; w++)
                        {
                            int o = (v * cap + i) * ArgWords + w;
                            // Word 1, the instance count, is the GPU cull's own answer.
                            if (w != 1 && o < got.Length && got[o] != args[o]) { say.Add($"args view {v} word {w}: EBM {args[o]}, GPU {got[o]}"); break; }
                        }
                }
                Land();
            });
            int size = Marshal.SizeOf<GpuBatch>();
            AsyncGPUReadback.Request(s_batchBuf, size, i * size, r =>
            {
                if (r.hasError) say.Add("GPU row read failed");
                else if (!r.GetData<GpuBatch>()[0].Equals(row)) say.Add("the GPU row differs from EBM's (bounds, LOD or offset)");
                Land();
            });
            if (n > 0)
            {
                int elem = Marshal.SizeOf<GpuInstance>();
                AsyncGPUReadback.Request(s_instBuf, n * elem, lo * elem, r =>
                {
                    if (r.hasError) { say.Add("instance read failed"); Land(); return; }
                    var got = r.GetData<GpuInstance>();
                    int bad = 0, first = -1;
                    for (int k = 0; k < n && k < got.Length; k++)
                        if (mine[k] && !got[k].Equals(inst[k])) { bad++; if (first < 0) first = lo + k; }
                    if (bad > 0) say.Add($"{bad} instance slot(s) differ, first {first}");
                    Land();
                });
            }
            return $"[BatchRead] batch {i}: {DescribeBatch(i)}; reading it back, the verdict follows in the log.";
        }

        // The texels across one cascade's tile: the sun's shadow map (4096 at high shadow quality) split 2 x 2 once there
        // are two cascades or more.
        private static float CascadeMapSize(Light sun) =>
            sun == null || sun.shadows == LightShadows.None ? 0f : QualitySettings.shadowCascades > 1 ? 2048f : 4096f;

        // IndirectVertexDebug: EBM's shaders paint bad vertices; each batch material follows the switch when bindings are redone.
        private static void ApplyVertexDebug()
        {
            bool on = VertexDebugOn;
            if (on != s_vertexDebugSet)
            {
                s_vertexDebugSet = on;
                // The bindings rebuild re-binds every batch's debug radius.
                s_bindingsDirty = true;
                EasyBakeLog.Info("[Indirect] vertex debug " + (on ? "on: bad vertices are painted (orange index, red input, magenta matrix, yellow world position, white clip, cyan w)" : "off"));
            }
            else if (!on || !s_bindingsDirty) return;
            foreach (Batch b in s_batches)
            {
                Material m = b.Material;
                if (m == null || m.IsKeywordEnabled(VertexDebugKeyword) == on) continue;
                if (on) m.EnableKeyword(VertexDebugKeyword); else m.DisableKeyword(VertexDebugKeyword);
            }
        }

        // The farthest a vertex of this batch may sit from its instance's origin: past it the debug shader paints yellow.
        private static void BindDebugRadius(Batch b)
        {
            if (!VertexDebugOn) return;
            float r = (b.LocalBounds.center.magnitude + b.LocalBounds.extents.magnitude) * b.MaxScale + 0.01f;
            b.CameraProps?.SetFloat(s_dbgRadiusId, r);
            b.ShadowProps?.SetFloat(s_dbgRadiusId, r);
        }

        // IndirectPiecePixelShave: one global switch the piece shader reads.
        private static void ApplyPixelShave()
        {
            bool on = BelriNiaPlugin.IndirectPiecePixelShave == null || BelriNiaPlugin.IndirectPiecePixelShave.Value;
            if (on == s_pixelShaveSet) return;
            s_pixelShaveSet = on;
            Shader.SetGlobalFloat(IdPixelShave, on ? 1f : 0f);
        }

        // With IndirectVertexDebug on, every 2 s the live instance slots (up to MaxValidatorBytes) are read back and
        // checked as the debug shader would: a matrix that is not finite, or an origin outside its batch's world bounds.
        // Each batch is named once.
        private static void VertexSweepTick()
        {
            if (!VertexDebugOn || s_sweepPending || s_instBuf == null || s_high <= 0) return;
            float now = Time.unscaledTime;
            if (now < s_sweepNext) return;
            s_sweepNext = now + 2f;
            int elem = Marshal.SizeOf<GpuInstance>();
            int n = Mathf.Min(Mathf.Min(s_high, s_instBuf.count), MaxValidatorBytes / elem);
            s_sweepPending = true;
            int epoch = Epoch;
            GraphicsBuffer buf = s_instBuf;
            AsyncGPUReadback.Request(buf, n * elem, 0, r =>
            {
                s_sweepPending = false;
                if (r.hasError || buf != s_instBuf || epoch != Epoch) return;
                var got = r.GetData<GpuInstance>();
                for (int s = 0; s < got.Length && s < s_instBatch.Length; s++)
                {
                    uint owner = s_instBatch[s];
                    if (owner == 0 || owner > s_batches.Count) continue;
                    Batch b = s_batches[(int)owner - 1];
                    GpuInstance g = got[s];
                    Vector3 at = new Vector3(g.O0.w, g.O1.w, g.O2.w);
                    float sum = g.O0.x + g.O0.y + g.O0.z + g.O1.x + g.O1.y + g.O1.z + g.O2.x + g.O2.y + g.O2.z + at.x + at.y + at.z;
                    string why = float.IsNaN(sum) || float.IsInfinity(sum) ? "matrix not finite"
                        : b.WorldSet && b.World.SqrDistance(at) > 1f ? $"origin {at:F1} outside the batch's world bounds" : null;
                    if (why == null || !s_sweepNamed.Add(b.Index + why.Substring(0, 6))) continue;
                    EasyBakeLog.Warn($"[VertexSweep] batch {b.Index} {NameOf(b.Index)}: slot {s} {why}");
                }
            });
        }

        // A mesh whose content changed: its GPU peeks (validator read, whole-mesh hash) run again. The renderer and
        // material are given when only one user of the mesh changed.
        private static class Dirty
        {
            internal static void Fire((Mesh mesh, int id, Renderer renderer, Material material) d)
            {
                if (d.mesh == null) return;
                s_gvCpuDone.Remove(d.id);
                s_mfUnreadable.Remove(d.id);
                MeshFullQueue(d.mesh);
                if (ValidatorOn) s_gvQueue.Enqueue(d.mesh);
            }
        }
    }
}
