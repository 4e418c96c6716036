/*
 * Tick runs at most every half second and refreshes its list of scene lights at most every two
 * seconds. For each zone water tile it tests the tile's bounds against those lights, splitting
 * newly lit tiles and restoring ones no light reaches. SplitTile cuts the sheet's mesh once per
 * mesh and grid size, keeps the cells in a cache, and hangs one child renderer per cell under the
 * sheet. It then turns the sheet's own renderer off. Unsplit reverses this, and s_split is the
 * shared record of which tiles are currently split.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// Water >> Split lit tiles. A zone water tile that a point or spot light reaches is drawn as
    /// a grid of WaterSplitGrid x WaterSplitGrid pieces instead of one sheet, so each light's extra
    /// pass covers only the pieces it touches rather than the whole 64 m tile. The split goes away
    /// when no light reaches the tile any more. Verify mode splits nothing and counts the tiles.
    /// </summary>
    internal static class WaterSplit
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Verify;
        internal static ConfigEntry<int> Grid;

        /// <summary>
        /// One split tile: the sheet renderer that was turned off and the child objects drawing its
        /// cells.
        /// </summary>
        private sealed class Split
        {
            public MeshRenderer Renderer;
            public List<GameObject> Pieces = new List<GameObject>();
        }

        /// <summary>
        /// Split tiles by their water volume; a volume has an entry only while its sheet renderer
        /// is off.
        /// </summary>
        private static readonly Dictionary<WaterVolume, Split> s_split = new Dictionary<WaterVolume, Split>();
        /// <summary>
        /// Cut cell meshes keyed by source mesh and grid size, so tiles sharing a sheet mesh reuse
        /// one cut.
        /// </summary>
        private static readonly Dictionary<long, Mesh[]> s_meshes = new Dictionary<long, Mesh[]>();
        private static readonly List<WaterVolume> s_gone = new List<WaterVolume>();
        private static Light[] s_lights = new Light[0];
        private static float s_nextPass, s_nextLights;
        /// <summary>
        /// Starts at -1 so the first verify pass always logs, even with zero lit tiles.
        /// </summary>
        private static int s_verifySaid = -1;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = EbmConfigMove.Bind(cfg, "41 - Water Performance", "WaterSplitLitTiles", true,
                "A water tile that a torch, fire or other point light reaches is drawn in smaller pieces, so the light only costs extra where it shines. Looks the same. Off = as before.");
            Grid = EbmConfigMove.Bind(cfg, "41 - Water Performance", "WaterSplitGrid", 4, new ConfigDescription(
                "Pieces per side a lit water tile is split into (4 = 16 pieces of 16 m).", new AcceptableValueRange<int>(2, 16)));
            Verify = EbmConfigMove.Bind(cfg, "90 - Debugging", "WaterSplitLitTilesVerify", false,
                "Test twin of WaterSplitLitTiles: nothing is split; the log counts the lit water tiles it would split. Off = no test.");
        }

        internal static void Tick()
        {
            bool headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            bool on = !headless && Enabled != null && Enabled.Value;
            bool verify = !headless && Verify != null && Verify.Value;
            // Turning the option off restores every split tile, even while verify mode keeps
            // counting.
            if (!on && s_split.Count > 0) UnsplitAll();
            if (!on && !verify) return;
            float now = Time.unscaledTime;
            if (now < s_nextPass) return;
            s_nextPass = now + 0.5f;
            if (now >= s_nextLights)
            {
                s_nextLights = now + 2f;
                s_lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            }
            int lit = 0;
            foreach (WaterVolume v in WaterVolume.Instances)
            {
                if (!WaterHideBuried.IsZoneTile(v)) continue;
                Split had;
                s_split.TryGetValue(v, out had);
                // A split tile is tested with its disabled sheet's bounds, which still match the
                // tile. A hidden tile counts as unreached, so it is unsplit.
                bool reached = !WaterHideBuried.IsHidden(v) && Lit(had != null ? had.Renderer.bounds : v.m_waterSurface.bounds);
                if (reached) lit++;
                // Verify-only mode stops here: it counts lit tiles but changes nothing.
                if (!on) continue;
                if (reached && had == null) SplitTile(v);
                else if (!reached && had != null) { Unsplit(had); s_split.Remove(v); }
            }
            s_gone.Clear();
            // Volumes destroyed with their zone compare equal to null; their entries are dropped,
            // since their child pieces went with them.
            foreach (KeyValuePair<WaterVolume, Split> e in s_split) if (e.Key == null) s_gone.Add(e.Key);
            foreach (WaterVolume v in s_gone) s_split.Remove(v);
            // Logs only when the count changes, so a steady scene writes one line.
            if (verify && lit != s_verifySaid)
            {
                s_verifySaid = lit;
                EasyBakeLog.Info("[WaterSplit] " + lit + " zone water tile(s) reached by a point or spot light" + (on ? " (split)" : " (would be split)"));
            }
        }

        private static bool Lit(Bounds tile)
        {
            foreach (Light l in s_lights)
            {
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy || l.type == LightType.Directional) continue;
                // SqrDistance is zero for a light inside the box, so such a light always counts.
                // For example, a light 5 m outside the tile with range 8 gives 25 <= 64, so the
                // tile is lit.
                if (tile.SqrDistance(l.transform.position) <= l.range * l.range) return true;
            }
            return false;
        }

        private static void SplitTile(WaterVolume v)
        {
            MeshRenderer r = v.m_waterSurface;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            // Cut reads vertices, normals and UVs on the CPU, which needs a readable mesh;
            // otherwise the tile stays whole.
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return;
            int n = Grid != null ? Grid.Value : 4;
            // The grid size takes the low 8 bits, which holds the allowed range of 2 to 16.
            long key = ((long)mf.sharedMesh.GetInstanceID() << 8) | (uint)n;
            Mesh[] cells;
            if (!s_meshes.TryGetValue(key, out cells)) s_meshes[key] = cells = Cut(mf.sharedMesh, n);
            Split s = new Split { Renderer = r };
            foreach (Mesh cell in cells)
            {
                if (cell == null) continue;
                GameObject go = new GameObject("EBM water split");
                // Parenting without keeping world position puts each piece in the sheet's local
                // space, where the cell vertices already are.
                go.transform.SetParent(r.transform, false);
                go.layer = r.gameObject.layer;
                go.AddComponent<MeshFilter>().sharedMesh = cell;
                MeshRenderer pr = go.AddComponent<MeshRenderer>();
                pr.sharedMaterials = r.sharedMaterials;
                pr.shadowCastingMode = r.shadowCastingMode;
                pr.receiveShadows = r.receiveShadows;
                s.Pieces.Add(go);
            }
            // The sheet is turned off only after its pieces exist, so the water is never drawn
            // twice.
            r.enabled = false;
            s_split[v] = s;
        }

        // The sheet's triangles by the grid cell their centre falls in; an empty cell has no mesh.
        private static Mesh[] Cut(Mesh src, int n)
        {
            Vector3[] verts = src.vertices;
            Vector3[] normals = src.normals;
            Vector2[] uv = src.uv;
            int[] tris = src.triangles;
            Bounds b = src.bounds;
            List<int>[] cellTris = new List<int>[n * n];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 c = (verts[tris[t]] + verts[tris[t + 1]] + verts[tris[t + 2]]) / 3f;
                // For example, with n = 4 and bounds starting at x = 0, 64 m wide, a centroid at x
                // = 40 gives 40 / 64 * 4 = 2.5, which lands in column 2. A centroid on the far
                // edge gives 4, which the clamp turns into 3. The 1e-4 floor keeps a flat extent
                // from dividing by zero.
                int cx = Mathf.Clamp((int)((c.x - b.min.x) / Mathf.Max(b.size.x, 1e-4f) * n), 0, n - 1);
                int cz = Mathf.Clamp((int)((c.z - b.min.z) / Mathf.Max(b.size.z, 1e-4f) * n), 0, n - 1);
                List<int> into = cellTris[cz * n + cx] ?? (cellTris[cz * n + cx] = new List<int>());
                into.Add(tris[t]); into.Add(tris[t + 1]); into.Add(tris[t + 2]);
            }
            Mesh[] cells = new Mesh[n * n];
            for (int i = 0; i < cells.Length; i++)
            {
                if (cellTris[i] == null) continue;
                // Each source vertex is copied once per cell; a vertex shared by triangles in two
                // cells is copied into both.
                Dictionary<int, int> remap = new Dictionary<int, int>();
                List<Vector3> v = new List<Vector3>(), nr = new List<Vector3>();
                List<Vector2> u = new List<Vector2>();
                int[] idx = new int[cellTris[i].Count];
                for (int k = 0; k < idx.Length; k++)
                {
                    int s = cellTris[i][k], d;
                    if (!remap.TryGetValue(s, out d))
                    {
                        remap[s] = d = v.Count;
                        v.Add(verts[s]);
                        // Normals and UVs are copied only when they line up one-to-one with the
                        // vertices, so each copied list stays as long as the vertex list.
                        if (normals != null && normals.Length == verts.Length) nr.Add(normals[s]);
                        if (uv != null && uv.Length == verts.Length) u.Add(uv[s]);
                    }
                    idx[k] = d;
                }
                Mesh m = new Mesh { name = src.name + " split " + i };
                m.SetVertices(v);
                if (nr.Count == v.Count) m.SetNormals(nr);
                if (u.Count == v.Count) m.SetUVs(0, u);
                m.SetTriangles(idx, 0);
                m.RecalculateBounds();
                cells[i] = m;
            }
            return cells;
        }

        private static void Unsplit(Split s)
        {
            // Only the piece objects are destroyed; their cell meshes stay in s_meshes for the
            // next split.
            foreach (GameObject go in s.Pieces) if (go != null) Object.Destroy(go);
            if (s.Renderer != null) s.Renderer.enabled = true;
        }

        private static void UnsplitAll()
        {
            foreach (Split s in s_split.Values) Unsplit(s);
            s_split.Clear();
        }
    }
}
