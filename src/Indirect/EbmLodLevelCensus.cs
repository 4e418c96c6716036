/*
 * Every 30 s of unscaled time, while the LodLevelCensus setting and debug logging are both on,
 * walks the live covered objects that have at least one shadow-casting MeshRenderer below them.
 * Each one is counted in a grid of LOD level count (1, 2, 3, 4 or more) by its distance to the
 * main camera. The top eight single-LOD meshes by triangle count are also gathered, and everything
 * is written as one debug line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelriNia.EasyBake.Indirect.Coverage;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    // LodLevelCensus, with Debug logging: every 30 s a [LodCensus] line of EBM's shadow-casting covered objects by the
    // LOD levels their prefab has x camera distance, plus the top single-LOD meshes by triangles.
    internal static class EbmLodLevelCensus
    {
        /// <summary>
        /// Band bounds in metres, ascending. An object lands in the first band whose bound is above
        /// its distance: 70 m gives band 2 (64 ≤ 70 &lt; 128), and 300 m gives band 4, the band
        /// past the last bound.
        /// </summary>
        private static readonly float[] Bands = { 32f, 64f, 128f, 256f };
        /// <summary>
        /// Starts at 0, so the first enabled tick runs at once.
        /// </summary>
        private static float s_next;

        internal static void Tick()
        {
            if (BelriNiaPlugin.LodLevelCensus == null || !BelriNiaPlugin.LodLevelCensus.Value || !EasyBakeLog.DebugOn()) return;
            float now = Time.unscaledTime;
            if (now < s_next) return;
            // The next run is scheduled before the camera check, so a tick with no main camera
            // still waits a full 30 s.
            s_next = now + 30f;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            // Levels 1, 2, 3 and 4 or more, by distance band; the fifth band is past the last bound.
            var grid = new int[4, Bands.Length + 1];
            var single = new Dictionary<string, long>();
            foreach (CoveredObject co in CoveredObject.Live)
            {
                if (co == null) continue;
                MeshRenderer[] rs = co.gameObject.GetComponentsInChildren<MeshRenderer>();
                // Objects whose renderers all have shadows off are left out of both the grid and
                // the mesh list.
                if (!rs.Any(r => r.shadowCastingMode != ShadowCastingMode.Off)) continue;
                LODGroup lg = co.gameObject.GetComponentInChildren<LODGroup>();
                // A LODGroup with zero levels still counts as one level, the same as having no
                // LODGroup.
                int levels = lg != null ? Mathf.Max(1, lg.GetLODs().Length) : 1;
                float d = Vector3.Distance(eye, co.transform.position);
                int band = 0;
                while (band < Bands.Length && d >= Bands[band]) band++;
                // Counts above four share the last row: 6 levels gives row 3, and 1 level gives
                // row 0.
                grid[Mathf.Min(levels, 4) - 1, band]++;
                // Only objects with a single level feed the triangle list.
                if (levels > 1) continue;
                foreach (MeshFilter f in co.gameObject.GetComponentsInChildren<MeshFilter>())
                {
                    Mesh m = f.sharedMesh;
                    if (m == null) continue;
                    long tris = 0;
                    // Triangles are the index count divided by three, summed over submeshes:
                    // submeshes with 300 and 600 indices give 100 + 200 = 300.
                    for (int s = 0; s < m.subMeshCount; s++) tris += m.GetIndexCount(s) / 3;
                    // Keyed by mesh name, so meshes sharing a name appear once, holding the last
                    // count written.
                    single[m.name] = tris;
                }
            }
            var sb = new StringBuilder("[LodCensus] shadow-casting covered objects, LOD levels x distance (<32, <64, <128, <256, farther m):");
            for (int l = 0; l < 4; l++)
            {
                sb.Append(l < 3 ? $" {l + 1} level(s)" : " 4+ levels");
                for (int b = 0; b <= Bands.Length; b++) sb.Append(b == 0 ? " " : "/").Append(grid[l, b]);
                sb.Append(';');
            }
            // With no single-LOD meshes, the join is empty and the line ends after the colon.
            sb.Append(" top single-LOD meshes by triangles: ").Append(string.Join(", ", single.OrderByDescending(p => p.Value).Take(8).Select(p => p.Key + " " + p.Value)));
            EasyBakeLog.Debug(sb.ToString());
        }
    }
}
