/*
 * Logs an estimate of the memory EBM keeps in its managed holders, broken down per holder and set
 * against the Mono heap's used and reserved sizes. It also offers a console command that adds a
 * count of EBM-named native meshes, materials and textures. Tick is the periodic entry point: it
 * limits itself by unscaled time, lets the merge cache and the mesh-check scratch drop idle
 * entries, then calls Say. Say adds every holder's byte count into one total and writes Info lines
 * only when that total has moved far enough, otherwise Debug lines. Native scans all loaded
 * objects of the three types, groups them by name through KindOf, and sizes each one with the
 * profiler, falling back to Estimate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BelriNia.EasyBake.Far;
using BelriNia.EasyBake.Indirect;
using BelriNia.EasyBake.Indirect.Coverage;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake;

/// <summary>
/// Periodic census of the memory EBM holds in its managed holders, set against the Mono heap,
/// plus an on-demand scan of its native meshes, materials and textures.
/// </summary>
internal static class EbmHeapCensus
{
    /// <summary>
    /// Meant to be called often. s_next starts at 0, so the first call takes a census at once, and
    /// after that one runs every 60 s of unscaled time.
    /// </summary>
    internal static void Tick()
    {
        float now = UnityEngine.Time.unscaledTime;
        if (now < s_next) return;
        s_next = now + 60f;   // once per minute, nothing per frame
        // Idle entries are released before the census so the sizes logged are what stays after
        // trimming.
        ZdoCombine.ReleaseIdle(UnityEngine.Time.realtimeSinceStartup);
        EbmMeshCheck.TrimIdle(now);
        // s_next has already moved forward, so a throw in any holder's accounting only loses this
        // minute's report.
        try { Say(false); }
        catch (Exception e) { EasyBakeLog.Debug("[Heap] census skipped: " + e.Message); }
    }

    /// <summary>also callable by hand: the terminal command below uses it</summary>
    internal static void Say(bool force)
    {
        ZoneTracker.HeapTotals(out int zones, out int groups, out long matB, out long idB, out int pieces);
        long mirB = SectorInstanceMirror.HeapBytes(out int mirZdos);
        long indB = EbmIndirect.HeapBytes();                           // the CPU mirror of what sits in VRAM
        int covered = CoveredObject.Live.Count;
        long used = Profiler.GetMonoUsedSizeLong(), heap = Profiler.GetMonoHeapSizeLong();
        const double MB = 1.0 / (1024.0 * 1024.0);
        // A local function, so the same summary text can go to either Info or Debug as the branch
        // at the end chooses.
        string Line() => $"[Heap] EBM managed holders: baked instance matrices {matB * MB:0.0} MB + piece ids {idB * MB:0.0} MB over {groups} group(s) in {zones} zone(s) " +
            $"({pieces} live piece refs); sector mirror ~{mirB * MB:0.0} MB ({mirZdos} ZDOs); indirect CPU arrays {indB * MB:0.0} MB; covered objects {covered}; " +
            $"meshes checked {EbmMeshCheck.Checked} ({EbmMeshCheck.Bad} bad); total counted {(matB + idB + mirB + indB) * MB:0.0} MB of the Mono heap {used * MB:0} MB used / {heap * MB:0} MB reserved";
        var kinds = new StringBuilder("[Heap] by holder (EBM only, estimate): ");
        long posLod = EbmIndirect.HeapBytesPosLod();
        long looks = IndirectLooks.HeapBytes();
        kinds.Append($"indirect s_instPos+s_instLod {posLod * MB:0.0} MB; s_looks {looks * MB:0.0} MB; ");
        // The coverage and tracker parts, so the total adds up instead of skipping whole holders.
        long carriers = posLod + looks
                      + CoveredObject.HeapHolders(kinds)
                      + ZoneTracker.HeapHolders(kinds)
                      + FarBuildingDraw.HeapHolders(kinds);
        // The preloaded group sets and their transform arrays.
        long preB = MeshCacheStore.PreloadedBytes(out int preZones);
        // The preload sets are counted apart from the preload arrays above, and both are added to
        // carriers.
        long preSetB = MeshCacheStore.PreloadedSetBytes(out int preIds, out int preXforms);
        kinds.Append($"preload arrays {preB * MB:0.0} MB ({preZones} zones); preload id sets + transforms {preSetB * MB:0.0} MB ({preIds} ids, {preXforms} transforms); ");
        carriers += preB + preSetB;
        // The merge cache.
        long combB = ZdoCombine.HeapBytes(out int combN);
        kinds.Append(ZdoCombine.HeapSummary(combB, combN));
        carriers += combB;
        // The piece class table: per entry an estimated 220 B, plus 8 B per key.
        int classEntries = MeshBaker.ClassCounts(out int classBoxes, out int classSweptIds, out int classKeys);
        // For example, 1,000 entries with 3,000 keys give 220,000 + 24,000 = 244,000 B, about 0.2
        // MB.
        long classB = classEntries * 220L + classKeys * 8L;
        kinds.Append($"piece class table {classB * MB:0.0} MB ({classEntries} entries; forgotten at zone unload or reset {classBoxes}, " +
            $"destroyed keys swept {classSweptIds} in {MeshBaker.ClassSweeps} sweep(s), worst sweep slice {MeshBaker.ClassSweepMaxMs:0.000} ms a frame, " +
            $"last sweep took {MeshBaker.ClassSweepLastFrames} frame(s)); ");
        carriers += classB;
        // The mesh-check scratch.
        long checkB = EbmMeshCheck.HeapBytes(out int checkTrims);
        kinds.Append($"mesh check scratch {checkB * MB:0.0} MB (trimmed {checkTrims} time(s)); ");
        carriers += checkB;
        // The grand total adds the four headline holders to every per-holder part collected in
        // carriers.
        long counted = matB + idB + mirB + indB + carriers;
        // The unnamed remainder is clamped at zero, because the estimates can add up to more than
        // Mono reports as used.
        kinds.Append($"added here {carriers * MB:0.0} MB, all EBM counted {counted * MB:0.0} MB; Mono used {used * MB:0} MB, so {Math.Max(0, used - counted) * MB:0} MB is NOT named by this census (vanilla, other mods, uncollected garbage, heap fragmentation, the far merge worker's local lists)");
        kinds.Append("; " + MeshCacheStore.SlimSummary());
        // Info is written when forced, on the first census (s_infoCounted starts at -1), or once
        // the total has moved at least 8 MB in either direction. For example, a move from 40 MB to
        // 47 MB stays Debug-only, while a move to 48 MB writes Info.
        if (force || s_infoCounted < 0 || Math.Abs(counted - s_infoCounted) >= InfoStepBytes)
        {
            // The baseline moves only when Info is written, so small changes add up until together
            // they cross the step.
            s_infoCounted = counted;
            EasyBakeLog.Info(Line());
            EasyBakeLog.Info(kinds.ToString());
        }
        else if (EasyBakeLog.DebugOn()) { EasyBakeLog.Debug(Line()); EasyBakeLog.Debug(kinds.ToString()); }
    }

    /// <summary>the info line repeats only when the counted total has moved this much since the last one written</summary>
    private static long s_infoCounted = -1;
    private static float s_next;
    private const long InfoStepBytes = 8L * 1024 * 1024;

    /// <summary>set when the profiler reported no size and a native size had to be estimated</summary>
    private static bool s_estimated;

    /// <summary>
    /// Sorts an object into a report category by fixed name prefixes or one suffix, and the first
    /// match wins. A null result means the object is not counted.
    /// </summary>
    private static string KindOf(string n)
    {
        if (string.IsNullOrEmpty(n)) return null;
        if (n.StartsWith("EasyBakeCached_", StringComparison.Ordinal)) return "baked batch (from cache)";
        if (n.StartsWith("EasyBake_", StringComparison.Ordinal)) return "baked batch";
        if (n.StartsWith("FarBuildings", StringComparison.Ordinal)) return "far chunk";
        if (n.EndsWith(" (simplified)", StringComparison.Ordinal)) return "simplified (rock LOD)";
        if (n.StartsWith("FiresEBM", StringComparison.Ordinal) || n.StartsWith("EBM ", StringComparison.Ordinal) ||
            n.StartsWith("EBM_", StringComparison.Ordinal)) return "EBM other";
        return null;
    }

    /// <summary>Fallback when Profiler.GetRuntimeMemorySizeLong returns 0: sizes from vertex and index buffers
    /// or texture dimensions.</summary>
    private static long Estimate(UnityEngine.Object o)
    {
        try
        {
            if (o is Mesh m)
            {
                long vb = 0;
                // Vertex bytes are each stream's stride times the vertex count. For example, one
                // 32-byte stream over 1,000 vertices gives 32,000 B.
                for (int st = 0; st < m.vertexBufferCount; st++) vb += (long)m.GetVertexBufferStride(st) * m.vertexCount;
                long ib = 0;
                // Index bytes are 4 per index for 32-bit index buffers and 2 otherwise, summed
                // over all submeshes.
                for (int s = 0; s < m.subMeshCount; s++) ib += m.GetIndexCount(s) * (m.indexFormat == IndexFormat.UInt32 ? 4 : 2);
                // Readable meshes are counted twice, because a CPU-side copy is kept as well as
                // the GPU one.
                return (vb + ib) * (m.isReadable ? 2 : 1);
            }
            // Textures are taken as 4 bytes a pixel, times 4/3 when there are mips. For example,
            // 512×512 with mips gives 1,048,576 × 4/3 ≈ 1,398,101 B.
            if (o is Texture t) return (long)((long)t.width * t.height * 4 * (t.mipmapCount > 1 ? 4 / 3.0 : 1));
        }
        catch { }
        // Any exception, or an object that is neither a mesh nor a texture, gives 0.
        return 0;
    }

    /// <summary>
    /// Passed by ref so that all three AppendKinds calls add to the same builder.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct NativeReport { public StringBuilder sb; public double mb; }

    private static void AppendKinds<T>(string label, ref NativeReport a) where T : UnityEngine.Object
    {
        // label ("mesh" / "material" / "texture") goes on the row.
        var by = new Dictionary<string, (int n, long b, int readable)>();
        // This walks every loaded object of the type, which is why it runs only on demand and not
        // from Tick.
        foreach (T o in Resources.FindObjectsOfTypeAll<T>())
        {
            string kind = KindOf(o != null ? o.name : null);
            if (kind == null) continue;
            by.TryGetValue(kind, out var acc);
            bool rd = o is Mesh q && q.isReadable;
            long native = Profiler.GetRuntimeMemorySizeLong(o);
            // s_estimated is only ever set here, never cleared, so Native resets it before the
            // first scan.
            if (native <= 0) { native = Estimate(o); s_estimated = true; }
            by[kind] = (acc.n + 1, acc.b + native, acc.readable + (rd ? 1 : 0));
        }
        // The readable count appears only on mesh rows, since only meshes are checked for it.
        foreach (var kv in by) a.sb.Append($"{label} {kv.Key}: {kv.Value.n} ({kv.Value.b * a.mb:0.0} MB{(label == "mesh" ? $", {kv.Value.readable} still readable" : "")}); ");
    }

    private static void Native()
    {
        var a = new NativeReport { mb = 1.0 / (1024.0 * 1024.0) };
        s_estimated = false;
        a.sb = new StringBuilder("[Heap] EBM native objects (Profiler.GetRuntimeMemorySizeLong): ");
        AppendKinds<Mesh>("mesh", ref a);
        AppendKinds<Material>("material", ref a);
        AppendKinds<Texture>("texture", ref a);
        if (s_estimated) a.sb.Append("(this player reports 0 through the profiler, so sizes are ESTIMATED from vertex counts and texture sizes) ");
        a.sb.Append($"GPU buffers counted in the indirect line above. Mono used {Profiler.GetMonoUsedSizeLong() * a.mb:0} MB.");
        EasyBakeLog.Info(a.sb.ToString());
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Register
    {
        private static bool s_registered;

        [HarmonyPostfix]
        private static void AfterInitTerminal()
        {
            // InitTerminal can run more than once, and the flag stops the command from being
            // created a second time.
            if (s_registered) return;
            s_registered = true;
            new Terminal.ConsoleCommand("ebm_heap", "[EBM] Memory census now: EBM's managed holders and its native meshes / materials / textures by kind (on demand; scans every loaded object once).",
                (Terminal.ConsoleEventArgs _) =>
                {
                    // force: true makes the managed census write at Info level, whatever the 8 MB
                    // step says.
                    try { EbmHeapCensus.Say(force: true); EbmHeapCensus.Native(); }
                    catch (Exception e) { EasyBakeLog.Warn("[Heap] ebm_heap threw: " + e.GetType().Name + ": " + e.Message); }
                });
        }
    }

}
