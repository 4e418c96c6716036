using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    // -----------------------------------------------------------------------------
    // LOD 1 geometry: decimate a source mesh by welding vertices that share a grid
    // cell AND a dominant normal axis, then drop the triangles that collapsed onto the
    // same welded corners. Clustering by dominant axis keeps hard edges (cube edges
    // stay crisp) and costs one hash lookup per vertex.
    //
    // Submeshes whose topology is not Triangles (lines, points) are passed on empty.
    // -----------------------------------------------------------------------------
    internal static class EbmMeshSimplify
    {
        // Packed cell key: X in bits 0..19, Y in bits 20..35, Z in bits 36..55, the dominant
        // normal axis from bit 56. Out-of-range cells wrap.
        public static long ClusterKey(Vector3 p, Vector3 n, float cellSize)
        {
            // The cell size is floored at 0.0001, which rules out division by zero or a negative
            // size.
            float c = cellSize > 0.0001f ? cellSize : 0.0001f;
            // For example, with p = (1.25, 0.4, -0.3) and a cell of 0.5, the cells are 2, 0 and
            // -1. The -1 masks to 0xFFFFF, so negative cells wrap to the top of the range. The 16
            // Y bits give 65536 cells, which at a cell of 0.5 span 32768 units before two heights
            // share a key.
            return (Mathf.FloorToInt(p.x / c) & 0xFFFFFL)
                | ((Mathf.FloorToInt(p.y / c) & 0xFFFFL) << 20)
                | ((Mathf.FloorToInt(p.z / c) & 0xFFFFFL) << 36)
                | ((long)DominantAxis(n) << 56);
        }

        // Dominant axis of a normal: 0 +Y, 1 -Y, 2 +X, 3 -X, 4 +Z, 5 -Z.
        public static int DominantAxis(Vector3 n)
        {
            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
            // Ties go to Y first, then X. A zero normal therefore maps to 0 (+Y).
            if (ay >= ax && ay >= az) return n.y >= 0 ? 0 : 1;
            if (ax >= az) return n.x >= 0 ? 2 : 3;
            return n.z >= 0 ? 4 : 5;
        }

        // Simplified copy, or null when the source is not usable or nothing is left.
        // trisBefore/trisAfter report the geometry cut.
        public static Mesh Simplify(Mesh source, float cellSize, out int trisBefore, out int trisAfter)
        {
            trisBefore = trisAfter = 0;
            if (source == null || !source.isReadable) return null;

            Vector3[] V = source.vertices;
            Vector3[] N = source.normals;
            // Missing normals become zero vectors. These all map to +Y, so such a mesh welds by
            // position alone.
            if (N == null || N.Length != V.Length) N = new Vector3[V.Length];
            Vector4[] TN = source.tangents;
            // Tangents or UVs whose length differs from the vertex count are dropped, not padded.
            if (TN == null || TN.Length != V.Length) TN = null;
            Vector2[] UV = source.uv;
            if (UV == null || UV.Length != V.Length) UV = null;

            // One index list per source submesh, so the materials stay apart.
            int[][] subs = new int[source.subMeshCount][];
            for (int s = 0; s < subs.Length; s++)
                subs[s] = source.GetTopology(s) == MeshTopology.Triangles ? source.GetTriangles(s) : new int[0];

            Vector3[] oPos, oNrm;
            Vector4[] oTan;
            Vector2[] oUv;
            int[][] oSubs;
            if (!Simplify(V, N, TN, UV, subs, cellSize, out oPos, out oNrm, out oTan, out oUv, out oSubs, out trisBefore, out trisAfter))
                return null;

            Mesh mesh = new Mesh();
            mesh.name = source.name + " (simplified)";
            // Above 65000 vertices the 16-bit index format could not address them all.
            if (oPos.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(oPos);
            mesh.SetNormals(oNrm);
            if (oTan != null) mesh.SetTangents(oTan);
            if (oUv != null) mesh.SetUVs(0, oUv);
            mesh.subMeshCount = oSubs.Length;
            // Bounds are not computed per submesh. RecalculateBounds runs once after all of them
            // are set.
            for (int s = 0; s < oSubs.Length; s++) mesh.SetTriangles(oSubs[s], s, false);
            EbmMeshCheck.Sane(mesh, "simplified LOD");
            mesh.RecalculateBounds();
            return mesh;
        }

        // Array-only core (no Mesh): pos/nrm/tan/uv are the source attributes (nrm, tan and uv
        // may be null); subs are the source submesh index lists. Returns the simplified
        // attribute arrays and one rebuilt index list per source submesh; false when no
        // triangle is left.
        public static bool Simplify(Vector3[] pos, Vector3[] nrm, Vector4[] tan, Vector2[] uv, int[][] subs, float cellSize,
            out Vector3[] oPos, out Vector3[] oNrm, out Vector4[] oTan, out Vector2[] oUv, out int[][] oSubs,
            out int trisBefore, out int trisAfter)
        {
            oPos = null;
            oNrm = null;
            oTan = null;
            oUv = null;
            oSubs = null;
            trisBefore = trisAfter = 0;
            if (pos == null || pos.Length == 0 || subs == null) return false;

            // The capacity is only a guess at the cluster count and does not limit it.
            Dictionary<long, int> remap = new Dictionary<long, int>(pos.Length / 2 + 1);
            int[] cluster = new int[pos.Length];
            List<Vector3> nv = new List<Vector3>(pos.Length / 3 + 1);
            List<Vector3> nn = new List<Vector3>(pos.Length / 3 + 1);
            List<Vector4> nt = tan != null ? new List<Vector4>(pos.Length / 3 + 1) : null;
            List<Vector2> nu = uv != null ? new List<Vector2>(pos.Length / 3 + 1) : null;

            for (int v = 0; v < pos.Length; v++)
            {
                Vector3 p = pos[v];
                Vector3 nr = nrm != null && v < nrm.Length ? nrm[v] : Vector3.up;
                long k = ClusterKey(p, nr, cellSize);
                int ci;
                // The first vertex to land in a cluster supplies its position, normal, tangent and
                // UV. Later members are not averaged in.
                if (!remap.TryGetValue(k, out ci))
                {
                    ci = nv.Count;
                    remap[k] = ci;
                    nv.Add(p);
                    nn.Add(nr);
                    // tan and uv, when not null, must be at least as long as pos.
                    if (nt != null) nt.Add(tan[v]);
                    if (nu != null) nu.Add(uv[v]);
                }
                cluster[v] = ci;
            }

            oSubs = new int[subs.Length][];
            List<int> outList = new List<int>();
            for (int s = 0; s < subs.Length; s++)
            {
                outList.Clear();
                int[] S = subs[s] ?? new int[0];
                trisBefore += S.Length / 3;
                // A trailing partial triangle is skipped, while trisBefore still counts whole
                // triples only.
                for (int i = 0; i + 2 < S.Length; i += 3)
                {
                    // Every source index must be below pos.Length, or the lookup into cluster
                    // throws.
                    int a = cluster[S[i]], b = cluster[S[i + 1]], c = cluster[S[i + 2]];
                    // Only triangles that collapsed onto a shared corner are dropped. Two
                    // triangles that weld onto the same three corners are both kept.
                    if (a == b || b == c || a == c) continue;
                    outList.Add(a);
                    outList.Add(b);
                    outList.Add(c);
                }
                trisAfter += outList.Count / 3;
                oSubs[s] = outList.ToArray();
            }
            // On false the attribute outputs stay null but oSubs is already filled.
            if (trisAfter == 0) return false;

            // Clusters that no kept triangle uses remain in the vertex arrays.
            oPos = nv.ToArray();
            oNrm = nn.ToArray();
            oTan = nt != null ? nt.ToArray() : null;
            oUv = nu != null ? nu.ToArray() : null;
            return true;
        }
    }
}
