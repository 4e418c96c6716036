/*
 * Checks mesh data that the indirect draw path reads back from the GPU, and decides which batch
 * rows can be skipped because they draw nothing. Validate takes one readback of a mesh's vertex
 * and index buffers and tests it against the mesh bounds, the vertex count, zero-filled patterns
 * and, for readable meshes, the CPU copy. CheckBatchLayout checks batch topology, then reads back
 * the args buffer and compares its draw words with the live submesh. The raw probe reads a mesh
 * before and twice after a caller's action to see whether its GPU data moved. The camera and
 * cascade ticks sample instance counts asynchronously every half second and keep per-row empty
 * streaks; a verdict change clears those streaks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace BelriNia.EasyBake.Indirect
{
  internal static partial class EbmIndirect
  {
    /// <summary>
    /// A missing config entry counts as off, because the null-conditional comparison with true then
    /// yields false.
    /// </summary>
    static bool EmptySkipOn => BelriNiaPlugin.IndirectCascadeEmptySkip?.Value == true && s_cellsFused && CellReuseOn;

    /// <summary>
    /// A row is skipped only after 4 or more empty samples in a row, and only while the streak
    /// array matches the current batch cap and skipping was on at the last tick. Example: cap 64,
    /// cascade k=2, batch 5 uses slot 2*64+5 = 133.
    /// </summary>
    static bool EmptySkip(int k, int i) =>
        s_emptyAny && s_emptyLast && s_emptyCap == s_batchCap && i < s_emptyCap &&
        s_emptyStreak[k * s_emptyCap + i] >= 4;

    static bool CameraEmptyOn => BelriNiaPlugin.IndirectCameraEmptySkip?.Value == true && s_cellsFused && CellReuseOn;
    /// <summary>
    /// Same rule as the cascade skip, but with one streak per batch; the config check is evaluated
    /// last.
    /// </summary>
    static bool CameraEmptySkip(int i) =>
        s_camEmptyAny && s_camEmptyCap == s_batchCap && i < s_camEmptyCap && s_camEmpty[i] >= 4 &&
        CameraEmptyOn;

    static void Validate(Mesh mesh, GpuRead read)
    {
      // Counted before any early return, so unreadable reads are included in the checked total.
      s_gvChecked++;
      if (read.Error != null || read.Vertex == null || read.Index == null)
      {
        // Only the position-format error gets its own counter; every other error and any missing
        // buffer counts as a null read.
        if (read.Error == "position is not Float32x3") s_gvOtherFormat++;
        else s_gvNull++;
        string why = read.Error ?? "no data";
        // HashSet.Add returns false for a key it already holds, so each mesh and reason pair is
        // logged once.
        if (s_gvNamed.Add($"{mesh.GetInstanceID()}|unreadable|{why}"))
          EasyBakeLog.Debug($"[GpuValidator] unreadable: mesh '{mesh.name}' id {mesh.GetInstanceID()}, {mesh.vertexCount} verts, readable {mesh.isReadable}: {why}");
        return;
      }
      // A layout vertex count that disagrees with the mesh stops all further checks for this read.
      if (read.VertexCount != mesh.vertexCount) { s_gvNull++; return; }

      int id = mesh.GetInstanceID();
      // The stored hash is keyed by instance id; a mismatch with it counts as a change and the new
      // hash replaces it.
      bool first = !s_gvHash.TryGetValue(id, out ulong prev);
      bool changed = first || prev != read.Hash;
      if (!first && changed) { s_gvChanged++; NameBad(mesh, "CHANGED", $"its GPU data differs from the first read this session ({prev:X16} then {read.Hash:X16})"); s_gvHash[id] = read.Hash; }
      else s_gvHash[id] = read.Hash;

      bool cpu = mesh.isReadable;
      if (cpu)
      {
        // The CPU comparison runs on the first sight of a mesh and again whenever its hash
        // changes. The failed set keeps the result, so later unchanged reads of a failed mesh
        // still add to the bad count.
        if (s_gvCpuDone.Add(id) || changed)
        {
          string diff = CompareToCpu(mesh, read);
          if (diff != null) { s_gvCpuFailed.Add(id); NameBad(mesh, "CPUDIFF", diff); } else s_gvCpuFailed.Remove(id);
        }
        if (s_gvCpuFailed.Contains(id)) s_gvBad++;
        s_gvCompared++;
      }
      else s_gvRangeOnly++;

      // Used below to excuse out-of-bounds positions when the GPU buffer equals the CPU copy.
      bool gpuIsCpu = cpu && !s_gvCpuFailed.Contains(id);

      Bounds b = mesh.bounds;
      // Tolerance grows with mesh size: bounds with size magnitude 10 give a pad of 0.01 + 0.1 =
      // 0.11 on each side.
      float pad = 0.01f + 0.01f * b.size.magnitude;
      Vector3 lo = b.min - Vector3.one * pad, hi = b.max + Vector3.one * pad;
      int outside = 0, first_ = -1, zeros = 0;
      Vector3 at = Vector3.zero;
      // Vertices the buffer really holds, which can be fewer than the layout claims; a zero stride
      // gives 0 and avoids dividing by zero.
      int n = read.Stride > 0 ? Mathf.Min(read.VertexCount, read.Vertex.Length / read.Stride) : 0;
      for (int i = 0; i < n; i++)
      {
        int o = i * read.Stride + read.Offset;
        // Each position is three floats starting at Offset within its stride.
        float x = BitConverter.ToSingle(read.Vertex, o), y = BitConverter.ToSingle(read.Vertex, o + 4), z = BitConverter.ToSingle(read.Vertex, o + 8);
        if (x == 0f && y == 0f && z == 0f) zeros++;
        // NaN or infinity in any component carries into the sum, so one test on x+y+z covers all
        // three.
        if (float.IsNaN(x + y + z) || float.IsInfinity(x + y + z) || x < lo.x || y < lo.y || z < lo.z || x > hi.x || y > hi.y || z > hi.z)
        {
          outside++;
          if (first_ < 0) { first_ = i; at = new Vector3(x, y, z); }
        }
      }

      // indices stay below the layout's vertex count, and every submesh fits the GPU's own index buffer.
      int badIdx = 0, idxWhere = -1, runPast = 0, gpuZeros = 0, gpuIdxCount = 0;
      // Index width is 2 bytes for UInt16 and 4 otherwise; max is the number of indices the GPU
      // buffer holds.
      int iw = read.Format == IndexFormat.UInt16 ? 2 : 4, max = read.Index.Length / iw;
      for (int s = 0; s < mesh.subMeshCount; s++)
      {
        SubMeshDescriptor sm = mesh.GetSubMesh(s);
        // A submesh that runs past the buffer is counted once, and its loop is clamped so reads
        // stay inside the array.
        if (sm.indexStart + sm.indexCount > max) runPast++;
        int stop = Mathf.Min(sm.indexStart + sm.indexCount, max);
        for (int j = sm.indexStart; j < stop; j++)
        {
          uint v = iw == 2 ? BitConverter.ToUInt16(read.Index, j * 2) : BitConverter.ToUInt32(read.Index, j * 4);
          gpuIdxCount++;
          if (v == 0) gpuZeros++;
          // An index is checked only after baseVertex is added; the first out-of-range result is
          // kept for the message.
          int g = (int)v + sm.baseVertex;
          if (g < 0 || g >= read.VertexCount) { badIdx++; if (idxWhere < 0) idxWhere = g; }
        }
      }

      // The whole buffer, not per submesh.
      if (n < read.VertexCount)
      {
        // A short vertex buffer ends the checks here, so index, zero and position faults are not
        // reported for it.
        s_gvBad++;
        NameBad(mesh, "SHORT", $"its GPU vertex buffer holds {n} of {read.VertexCount} vertices");
        return;
      }
      if (runPast > 0)
      {
        s_gvBad++;
        NameBad(mesh, "SHORTINDEX", $"{runPast} submesh(es) run past its GPU index buffer of {max} indices; readable {mesh.isReadable}");
      }

      // Only meshes with no CPU copy get this heuristic. Example: 10 positions with 6 exactly zero
      // gives 12 > 10; or 12 indices with 5 zeros gives 15 > 12. Either case flags the mesh.
      if (!cpu && ((n >= 8 && zeros * 2 > n) || (gpuIdxCount >= 12 && gpuZeros * 3 > gpuIdxCount)))
      {
        s_gvBad++;
        NameBad(mesh, "ZEROED", $"no CPU copy to compare; {zeros} of {n} positions are exactly zero, {gpuZeros} of {gpuIdxCount} indices are 0");
      }
      else if (!cpu && n >= 8 && zeros * 4 >= n && s_gvNamed.Add(id + "|manyzero"))
        EasyBakeLog.Debug($"[GpuValidator] '{mesh.name}': {zeros} of {n} positions are exactly zero (no CPU copy; legal for a cone on its pivot)");

      // Both operands are plain bools, so the non-short-circuit & gives the same result as &&.
      if (outside > 0 & gpuIsCpu)
        // authored bounds, not a corrupted buffer, and the render uses the same data.
        { if (s_gvNamed.Add(id + "|authored"))
            EasyBakeLog.Debug($"[GpuValidator] '{mesh.name}': {outside} of {read.VertexCount} vertices outside its bounds, but the GPU matches the CPU copy exactly, so the bounds are as authored"); }
      else if (outside > 0)
      {
        // Without a matching CPU copy, positions outside the padded bounds are treated as corrupt
        // data.
        s_gvBad++;
        NameBad(mesh, "POSITION", $"{outside} of {read.VertexCount} vertices outside bounds {b.center:F2} size {b.size:F2}; first #{first_} at {at:F2}; readable {mesh.isReadable}");
      }
      if (badIdx > 0)
      {
        s_gvBad++;
        NameBad(mesh, "INDEX", $"{badIdx} indices past its {read.VertexCount} vertices, first value {idxWhere}; readable {mesh.isReadable}");
      }
    }

    static void CheckBatchLayout()
    {
      // Renderers noted by NoteCoveredRenderer are added to the bad count on each call.
      s_gvBad += s_gvStaticCovered;
      // Epoch and cap are captured so that a reply arriving after a rebuild or resize is dropped.
      int epoch = Epoch, cap = s_batchCap, want = Mathf.Min(s_batches.Count, cap);
      // Capture the live rows on this side of the request, not inside the reply.
      int[] ids = new int[want];
      for (int i = 0; i < want; i++)
      {
        Batch b = s_batches[i];
        // Rows with no instances or no mesh leave their id at 0, and the readback callback skips
        // those rows.
        if (b.Count <= 0 || b.Mesh == null) continue;
        ids[i] = b.Mesh.GetInstanceID();
        // The submesh index is clamped into range; a mesh reporting no submeshes falls back to
        // submesh 0.
        int sm = Mathf.Clamp(b.SubMesh, 0, Mathf.Max(0, b.Mesh.subMeshCount - 1));
        MeshTopology topo = b.Mesh.GetTopology(sm);
        if (topo != MeshTopology.Triangles) { s_gvBad++; NameBad(b.Mesh, "TOPOLOGY", $"submesh {sm} is {topo}; batches draw an index range as triangles"); }
        if (b.Mesh.name.StartsWith("Combined Mesh", StringComparison.Ordinal))
        {
          s_gvBad++;
          NameBad(b.Mesh, "STATICBATCH", $"submesh {sm} is a static-batch combined mesh");
        }
      }
      // The callback checks a row only if the same mesh sat in it on this call and the previous
      // one, so rows that just changed are not judged against args written for an older mesh.
      int[] prev = s_gvPrevMeshIds; s_gvPrevMeshIds = ids;
      if (s_argsBuf == null || want <= 0) return;
      // The byte count is rows times ArgWords times 4 bytes; a request larger than the buffer is
      // not made.
      int bytes = want * ArgWords * 4;
      if (bytes > s_argsBuf.count * s_argsBuf.stride) return;
      AsyncGPUReadback.Request(s_argsBuf, bytes, 0, (AsyncGPUReadbackRequest r) =>
      {
        if (r.hasError || epoch != Epoch || cap != s_batchCap) return;
        NativeArray<uint> args = r.GetData<uint>();
        for (int i = 0; i < want && i < prev.Length && i < s_batches.Count; i++)
        {
          Batch b = s_batches[i];
          // The mesh is rechecked at reply time, since s_batches may have changed while the
          // readback was pending.
          if (ids[i] == 0 || prev[i] != ids[i] || b.Count <= 0 || b.Mesh == null || b.Mesh.GetInstanceID() != ids[i]) continue;
          SubMeshDescriptor sm = b.Mesh.GetSubMesh(Mathf.Clamp(b.SubMesh, 0, Mathf.Max(0, b.Mesh.subMeshCount - 1)));
          int o = i * ArgWords;
          // Word 0 is compared with the index count, word 2 with the index start and word 3 with
          // the base vertex; the batch's stored vertex count must also match the live mesh.
          bool ok = args[o + 0] == (uint)sm.indexCount && args[o + 2] == (uint)sm.indexStart
                    && args[o + 3] == (uint)sm.baseVertex && b.VertCount == b.Mesh.vertexCount;
          if (ok) s_gvArgsChecked++;
          else
          {
            // The mismatch is always named, but it adds to the bad count only while s_gvLapOpen is
            // set.
            if (s_gvLapOpen) s_gvBad++;
            NameBad(b.Mesh, "ARGS", $"batch {i} draws index count {args[o + 0]}, start {args[o + 2]}, base {(int)args[o + 3]}, written for {b.VertCount} vertices; the live mesh has {sm.indexCount}, {sm.indexStart}, {sm.baseVertex}, {b.Mesh.vertexCount}");
          }
        }
      });
    }

    internal static void NoteCoveredRenderer(MeshRenderer r, Mesh mesh)
    {
      if (!ValidatorOn || r == null || mesh == null) return;
      // Only static-batch members and meshes named as combined meshes are recorded.
      if (!r.isPartOfStaticBatch && !mesh.name.StartsWith("Combined Mesh", StringComparison.Ordinal)) return;
      // Renderers are deduplicated by root name and object name, so two renderers sharing that
      // path count once.
      string path = r.transform.root.name + "/" + r.gameObject.name;
      if (!s_gvStaticNamed.Add(path)) return;
      s_gvStaticCovered++;
      EasyBakeLog.Error($"[GpuValidator] BAD STATICBATCH: covered renderer '{path}', mesh '{mesh.name}' id {mesh.GetInstanceID()}, isPartOfStaticBatch {r.isPartOfStaticBatch}");
    }

    static string CompareToCpu(Mesh mesh, GpuRead read)
    {
      s_gvCpuVerts.Clear();
      // GetVertices fills a reused list, which is cleared first.
      mesh.GetVertices(s_gvCpuVerts);
      if (s_gvCpuVerts.Count != read.VertexCount)
        return "CPU has " + s_gvCpuVerts.Count + " vertices, GPU layout says " + read.VertexCount;
      int n = read.Stride > 0 ? Mathf.Min(read.VertexCount, read.Vertex.Length / read.Stride) : 0;
      int diff = 0, first = -1, zeroDiff = 0;
      Vector3 atGpu = Vector3.zero;
      for (int i = 0; i < n; i++)
      {
        int o = i * read.Stride + read.Offset;
        Vector3 p = new Vector3(BitConverter.ToSingle(read.Vertex, o), BitConverter.ToSingle(read.Vertex, o + 4), BitConverter.ToSingle(read.Vertex, o + 8));
        Vector3 c = s_gvCpuVerts[i];
        // Exact float comparison: any bit-level difference from the CPU copy counts.
        if (p.x != c.x || p.y != c.y || p.z != c.z)
        {
          diff++;
          if (p.x == 0f && p.y == 0f && p.z == 0f) zeroDiff++;
          if (first < 0) { first = i; atGpu = p; }
        }
      }
      int idxW = read.Format == IndexFormat.UInt16 ? 2 : 4;
      int maxGpu = read.Index.Length / idxW, idxDiff = 0, firstIdx = -1, gpuV = 0, cpuV = 0;
      for (int s = 0; s < mesh.subMeshCount; s++)
      {
        s_gvCpuIndices.Clear();
        // Base vertex is not applied, so the CPU values match the raw values stored in the GPU
        // index buffer.
        mesh.GetIndices(s_gvCpuIndices, s, false);
        int start = mesh.GetSubMesh(s).indexStart;
        // Comparison stops at the end of the GPU buffer.
        for (int j = 0; j < s_gvCpuIndices.Count && start + j < maxGpu; j++)
        {
          int i = start + j;
          int g = (int)(idxW == 2 ? BitConverter.ToUInt16(read.Index, i * 2) : BitConverter.ToUInt32(read.Index, i * 4));
          if (g != s_gvCpuIndices[j])
          {
            idxDiff++;
            if (firstIdx < 0) { firstIdx = i; gpuV = g; cpuV = s_gvCpuIndices[j]; }
          }
        }
      }
      // A null result means positions and indices matched exactly.
      if (diff == 0 && idxDiff == 0) return null;
      string r = "";
      if (diff > 0) r += $"{diff} of {n} positions differ from the CPU copy ({zeroDiff} of them zero on the GPU); first #{first}: GPU {atGpu:F3}, CPU {s_gvCpuVerts[first]:F3}. ";
      if (idxDiff > 0) r += $"{idxDiff} indices differ; first at {firstIdx}: GPU {gpuV}, CPU {cpuV}.";
      return r;
    }

    internal static bool RawProbeWanted(Mesh mesh) =>
      ValidatorOn && mesh != null && !s_rawTouched.ContainsKey(mesh.GetInstanceID());

    internal static void RawProbeBefore(Mesh mesh, Action next)
    {
      int id = mesh.GetInstanceID();
      // Marking the mesh pending makes RawProbeWanted return false for it from now on.
      s_rawTouched[id] = "pending";
      // Each buffer target is tested against the StatWords bitmask before the caller's action
      // runs.
      bool hadVertexRaw = ((int)mesh.vertexBufferTarget & StatWords) != 0;
      bool hadIndexRaw = ((int)mesh.indexBufferTarget & StatWords) != 0;
      ReadGpuData(mesh, (GpuRead read) =>
      {
        s_rawBefore[id] = read;
        // The caller's action runs only after the before-read arrives; the comparison starts only
        // if the entry is still present afterwards.
        next();
        if (!s_rawBefore.Remove(id)) return;
        BelriNiaPlugin inst = BelriNiaPlugin.Instance;
        if (inst != null && mesh != null) inst.StartCoroutine(RawProbeCompare(mesh, id, read, hadVertexRaw, hadIndexRaw));
      });
    }

    static IEnumerator RawProbeCompare(Mesh mesh, int id, GpuRead before, bool hadVertexRaw, bool hadIndexRaw)
    {
      // Waits three frames before the first re-read.
      for (int i = 0; i < 3; i++) yield return null;
      string name = mesh != null ? mesh.name : "?";
      int verts = mesh != null ? mesh.vertexCount : -1;
      GpuRead soon = null, later = null;
      if (mesh != null) ReadGpuData(mesh, (GpuRead r) => soon = r);
      // Each re-read may take up to 10 s of unscaled time; a read still null after that makes the
      // verdict UNKNOWN.
      float wait = Time.unscaledTime + 10f;
      while (soon == null && Time.unscaledTime < wait) yield return null;
      yield return new WaitForSecondsRealtime(2f);
      if (mesh != null) ReadGpuData(mesh, (GpuRead r) => later = r);
      wait = Time.unscaledTime + 10f;
      while (later == null && Time.unscaledTime < wait) yield return null;
      // A verdict needs all three reads present and free of errors.
      bool decisive = before.Error == null && soon?.Error == null && later?.Error == null && soon != null && later != null;
      string verdict = !decisive ? "UNKNOWN" : before.Hash == soon.Hash && before.Hash == later.Hash ? "SAME" : "CHANGED";
      string line = $"{verdict}; before {kb(before)}; 3 frames after {kb(soon)}; 2 s after {kb(later)}; Raw already set: vertex {hadVertexRaw}, index {hadIndexRaw}";
      // The result line replaces the pending marker.
      s_rawTouched[id] = line;
      string msg = $"[RawProbe] RESULT {line}; mesh '{name}' id {id}, {verts} verts";
      if (verdict == "CHANGED") EasyBakeLog.Error(msg); else EasyBakeLog.Debug(msg);
    }

    static void CascadeVerdictChanged()
    {
      // The stamp is bumped even when there are no streaks to clear.
      s_emptyStamp++;
      if (!s_emptyAny) return;
      Array.Clear(s_emptyStreak, 0, s_emptyStreak.Length);
      s_emptyAny = false;
    }

    static void CameraVerdictChanged()
    {
      s_camVerdictGen++;
      if (!s_camEmptyAny) return;
      Array.Clear(s_camEmpty, 0, s_camEmpty.Length);
      s_camEmptyAny = false;
    }

    static void CameraEmptyTick()
    {
      bool on = CameraEmptyOn;
      // Turning the option off clears any streaks so no stale skips remain.
      if (!on) { if (s_camEmptyAny) CameraVerdictChanged(); return; }
      if (s_argsBuf == null || s_camEmptyPending || s_batchCap <= 0) return;
      float now = Time.unscaledTime;
      if (now < s_camEmptyNext) return;
      // At most one request every 0.5 s, and only one in flight at a time.
      s_camEmptyNext = now + 0.5f;
      int cap = s_batchCap, row = cap * ArgWords * 4;
      if (row > s_argsBuf.count * s_argsBuf.stride) return;
      // The verdict generation is captured so that a reply arriving after CameraVerdictChanged is
      // dropped.
      s_camEmptyPending = true; DepthCullOcclRead(cap); int epoch = Epoch, gen = s_camVerdictGen, batches = s_batches.Count;
      AsyncGPUReadback.Request(s_argsBuf, row, 0, (AsyncGPUReadbackRequest r) =>
      {
        s_camEmptyPending = false;
        if (r.hasError || epoch != Epoch || cap != s_batchCap || gen != s_camVerdictGen) return;
        CameraSample(r.GetData<uint>(), cap, Mathf.Min(batches, s_batches.Count));
      });
    }

    static void CameraSample(NativeArray<uint> args, int cap, int batches)
    {
      // A new cap reallocates the streaks and resets them to zero.
      if (s_camEmptyCap != cap || s_camEmpty.Length < cap) { s_camEmpty = new byte[cap]; s_camEmptyCap = cap; s_camEmptyAny = false; }
      bool any = false;
      // If no batch drew any instance, the sample is ignored and the streaks stay as they were.
      for (int i = 0; i < batches && !any; i++) any = args[i * ArgWords + 1] != 0;
      if (!any) return;
      bool out_ = false;
      for (int i = 0; i < batches; i++)
      {
        // A row with instances, or one hidden by DepthCullHid, restarts its streak; otherwise the
        // streak grows and stops at 255.
        if (args[i * ArgWords + 1] > 0 || DepthCullHid(i)) s_camEmpty[i] = 0;
        else if (s_camEmpty[i] < 255) s_camEmpty[i]++;
        if (s_camEmpty[i] >= 4) out_ = true;
      }
      s_camEmptyAny = out_;
    }

    static void CascadeEmptyTick()
    {
      bool on = EmptySkipOn;
      // A toggle marks the cascades dirty and clears the streaks, so rows are re-judged from
      // scratch.
      if (on != s_emptyLast) { s_emptyLast = on; s_cascadesDirty = true; CascadeVerdictChanged(); }
      bool sample = BelriNiaPlugin.IndirectCascadeCounts != null && BelriNiaPlugin.IndirectCascadeCounts.Value;
      if ((!on && !sample) || !CascadesOn || s_argsBuf == null || s_emptyPending || s_batchCap <= 0) return;
      float now = Time.unscaledTime;
      if (now < s_emptyNext) return;
      s_emptyNext = now + 0.5f;
      // Each row is 20 bytes. Example: cap 100 reads 4*100*20 = 8000 bytes, starting after the
      // first 2*100*20 = 4000 bytes, with up to 4 cascades.
      int cap = s_batchCap, casc = Mathf.Min(s_cascadeCount, 4), cascB = 5 * 4, rows = 4 * cap * cascB, skip = 2 * cap * cascB;
      if (skip + rows > s_argsBuf.count * s_argsBuf.stride) return;
      s_emptyPending = true;
      int epoch = Epoch, batches = s_batches.Count;
      AsyncGPUReadback.Request(s_argsBuf, rows, skip, (AsyncGPUReadbackRequest r) =>
      {
        s_emptyPending = false;
        if (r.hasError || epoch != Epoch || cap != s_batchCap) return;
        // The stamp is bumped for every accepted reply.
        s_emptyStamp++;
        CascadeSample(r.GetData<uint>(), cap, casc, Mathf.Min(batches, s_batches.Count));
      });
    }

    static void CascadeSample(NativeArray<uint> args, int cap, int cascades, int batches)
    {
      // There is one streak per cascade per batch, 4*cap in all.
      if (s_emptyCap != cap || s_emptyStreak.Length < 4 * cap) { s_emptyStreak = new byte[4 * cap]; s_emptyCap = cap; s_emptyAny = false; }
      bool any = false;
      for (int k = 0; k < cascades && !any; k++) for (int i = 0; i < batches && !any; i++)
        any = args[(k * cap + i) * ArgWords + 1] != 0;
      if (!any) return;
      bool out_ = false; int skipped = 0;
      for (int k = 0; k < cascades; k++) for (int i = 0; i < batches; i++)
      {
        uint ic = args[(k * cap + i) * ArgWords + 1];
        int slot = k * cap + i;
        // A row counts as recorded only when the recorded-cascade table is sized for at least the
        // current batch count.
        bool rec = s_recCap >= batches && s_recCascade != null && s_recCascade[k * s_recCap + i];
        if (rec) { s_csRows[k]++; if (ic > 0) s_csFull[k]++; }
        s_csInst[k] += ic;
        if (ic > 0) s_emptyStreak[slot] = 0;
        else if (s_emptyStreak[slot] < 255) s_emptyStreak[slot]++;
        // Rows whose streak is at least 4 but which were not recorded are counted as left out.
        if (s_emptyStreak[slot] >= 4) { out_ = true; if (!rec) skipped++; }
      }
      s_emptyAny = out_;
      s_csSkipped = skipped;
      // One line per 30 s: rows recorded, how many of them drew anything, and how much, per cascade.
      s_csSamples++;
      float now = Time.unscaledTime;
      // Logs at most once per 30 s, and only when debug logging is on.
      if (now >= s_emptySayNext && EasyBakeLog.DebugOn())
      {
        s_emptySayNext = now + 30f;
        StringBuilder sb = new StringBuilder("[Cascades] over ").Append(s_csSamples).Append(" samples, a sample:");
        for (int k = 0; k < cascades; k++)
        {
          // Totals are divided by the sample count: 600 recorded rows over 60 samples prints 10.
          // The totals reset after printing.
          sb.Append($" cascade {k + 1}: {(double)s_csRows[k] / s_csSamples:0} rows recorded, {(double)s_csFull[k] / s_csSamples:0} with instances, {(double)s_csInst[k] / s_csSamples:0} instances;");
          s_csRows[k] = s_csFull[k] = 0; s_csInst[k] = 0;
        }
        sb.Append($" skip {(s_emptyLast ? "on" : "off")}, {s_csSkipped} rows left out now");
        s_csSamples = 0;
        EasyBakeLog.Debug(sb.ToString());
      }
    }
  }
}
