/*
 * Builds and draws far ground tiles around the reference position. Update drops tiles too far
 * away, then builds missing tiles nearest ring first within a small time budget per frame. Build
 * samples the world generator on a vertex grid, packing biome colour into RGB and snow into alpha.
 * Late decides each frame which tiles are shown, draws the ones in the camera frustum and reports
 * ground ownership. The VedrFar hooks let another mod supply snow and colour; setting one drops
 * every mesh so that Update builds them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Far terrain: the world generator's ground beyond the loaded zones, as 512 m tiles (33 x 33
    /// vertices, biome-coloured, with the snow owner's snow in the colour's alpha) built a few a frame
    /// around the player out to the far reach, and drawn outside the loaded area.
    /// </summary>
    internal static class FarTerrainTiles
    {
        /// <summary>
        /// 512 m over 32 cells puts vertices 16 m apart; the 33 x 33 = 1089 vertices fit the UInt16
        /// index format used in Build.
        /// </summary>
        private const float TileSize = 512f;
        private const int Grid = 32;
        /// <summary>
        /// Milliseconds of tile building per frame, turned into Stopwatch ticks in Update.
        /// </summary>
        private const float BudgetMs = 0.5f;

        /// <summary>
        /// Mesh is null after Reupload, which marks the tile for rebuilding; Shown is set anew by
        /// each Late.
        /// </summary>
        private sealed class Tile { public Vector2Int At; public Mesh Mesh; public Bounds Bounds; public bool Shown; }

        private static ConfigEntry<bool> s_enabled;
        private static Material s_mat;
        private static readonly Dictionary<Vector2Int, Tile> s_tiles = new Dictionary<Vector2Int, Tile>();
        /// <summary>
        /// Keys are gathered first because a dictionary cannot be changed while its keys are
        /// enumerated.
        /// </summary>
        private static readonly List<Vector2Int> s_drop = new List<Vector2Int>();
        private static readonly Plane[] s_planes = new Plane[6];
        /// <summary>
        /// Changed only through SetOwned, so the ownership event fires once per actual change.
        /// </summary>
        private static bool s_owned;

        internal static bool Wanted => s_enabled != null && s_enabled.Value && FarRendering.On;
        /// <summary>
        /// The far reach, or 3000 m if none is set, clamped to 600..6000 m; for example 8000 gives
        /// 6000.
        /// </summary>
        internal static float OwnReach => Mathf.Clamp(FarReach.Or(3000f), 600f, 6000f);
        internal static int ShownViews { get; private set; }
        /// <summary>EBM's far ground tiles are up (drawn this frame).</summary>
        internal static bool GroundOwned => s_owned;

        internal static void Initialize(ConfigFile config)
        {
            // Binds only once; later calls return here.
            if (s_enabled != null || config == null) return;
            s_enabled = EbmConfigMove.Bind(config, "03 - Far Rendering", "Far Terrain", false,
                "Draws the ground beyond the loaded area out to the far reach (biome-coloured tiles from the world generator). Needs Far Rendering on.");
            // Switching the option off frees the tiles at once instead of waiting for the next
            // Update.
            s_enabled.SettingChanged += (_, __) => { if (!Wanted) Clear(); };
            EbmFarWorldEvents.WorldClosed += Clear;
            FarRunner.Register("FarTerrain", Update, Late, false);
        }

        /// <summary>A shown tile lies under the point (x, z).</summary>
        internal static bool CoversPoint(float x, float z)
        {
            Tile t;
            // FloorToInt keeps negative coordinates correct: x = -1 falls in tile -1, not tile 0.
            return s_tiles.TryGetValue(new Vector2Int(Mathf.FloorToInt(x / TileSize), Mathf.FloorToInt(z / TileSize)), out t) && t.Shown && t.Mesh != null;
        }

        private static void Clear()
        {
            foreach (Tile t in s_tiles.Values) if (t.Mesh != null) UnityEngine.Object.Destroy(t.Mesh);
            s_tiles.Clear();
            ShownViews = 0;
            SetOwned(false);
        }

        private static void SetOwned(bool on)
        {
            if (on == s_owned) return;
            s_owned = on;
            EbmApi.RaiseFarGroundOwnedChanged();
        }

        private static void Update()
        {
            // Without the generator or network there is nothing to sample, so any built tiles are
            // freed.
            if (!Wanted || WorldGenerator.instance == null || ZNet.instance == null) { if (s_tiles.Count > 0) Clear(); return; }
            long deadline = Stopwatch.GetTimestamp() + (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
            Vector3 p = ZNet.instance.GetReferencePosition();
            float reach = FarReach.For(OwnReach);
            // For example, reach 3000 gives 3000 / 512 = 5.86, so r = 6, a 13 x 13 tile square.
            int r = Mathf.CeilToInt(reach / TileSize);
            Vector2Int c = new Vector2Int(Mathf.FloorToInt(p.x / TileSize), Mathf.FloorToInt(p.z / TileSize));
            s_drop.Clear();
            // Tiles are kept one ring beyond the build radius, so stepping back and forth over a
            // tile edge does not drop and rebuild the outer ring.
            foreach (Vector2Int k in s_tiles.Keys) if (Math.Abs(k.x - c.x) > r + 1 || Math.Abs(k.y - c.y) > r + 1) s_drop.Add(k);
            foreach (Vector2Int k in s_drop) { UnityEngine.Object.Destroy(s_tiles[k].Mesh); s_tiles.Remove(k); }
            // The deadline is checked in the outer loops and after each build; unbuilt tiles are
            // picked up on later frames, nearest first.
            for (int ring = 0; ring <= r && Stopwatch.GetTimestamp() < deadline; ring++)
                for (int dy = -ring; dy <= ring && Stopwatch.GetTimestamp() < deadline; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        // Only the border cells of the square ring are built here; inner cells
                        // belong to smaller rings. For ring 2, 16 of the 25 cells pass.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        Vector2Int at = new Vector2Int(c.x + dx, c.y + dy);
                        Tile t;
                        // A tile whose mesh was dropped by Reupload is built again.
                        if (s_tiles.TryGetValue(at, out t) && t.Mesh != null) continue;
                        Build(at);
                        if (Stopwatch.GetTimestamp() >= deadline) break;
                    }
        }

        private static void Build(Vector2Int at)
        {
            WorldGenerator wg = WorldGenerator.instance;
            int n = Grid + 1;
            var pos = new Vector3[n * n];
            var col = new Color32[n * n];
            // ox, oz are the tile's world corner. The last column and row land on the next tile's
            // origin, so neighbouring tiles share edge heights.
            float step = TileSize / Grid, ox = at.x * TileSize, oz = at.y * TileSize;
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    float wx = ox + x * step, wz = oz + z * step;
                    float h = wg.GetHeight(wx, wz);
                    Heightmap.Biome b = wg.GetBiome(wx, wz);
                    pos[z * n + x] = new Vector3(wx, h, wz);
                    Color32 cc = VedrFar.Colour(b);
                    // Snow 0..1 becomes the alpha byte: 1 gives 255, 0 gives 0.
                    cc.a = (byte)Mathf.RoundToInt(VedrFar.SnowAt(wx, wz, b, h) * 255f);
                    col[z * n + x] = cc;
                }
            // 32 x 32 quads, two triangles each, three indices per triangle: 6144 indices.
            var idx = new int[Grid * Grid * 6];
            for (int z = 0, i = 0; z < Grid; z++)
                for (int x = 0; x < Grid; x++)
                {
                    int v = z * n + x;
                    // v + n is the vertex one row up and v + 1 the one to the right; each quad is
                    // split along the v + 1 to v + n diagonal.
                    idx[i++] = v; idx[i++] = v + n; idx[i++] = v + 1;
                    idx[i++] = v + 1; idx[i++] = v + n; idx[i++] = v + n + 1;
                }
            // The meshes are hidden and never saved; Clear, Update and Reupload destroy them
            // explicitly.
            var m = new Mesh { name = "EBM far terrain " + at.x + "," + at.y, hideFlags = HideFlags.HideAndDontSave, indexFormat = IndexFormat.UInt16 };
            m.vertices = pos;
            m.colors32 = col;
            m.SetIndices(idx, MeshTopology.Triangles, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            // The bounds are cached for the frustum test and loaded-zone checks in Late.
            s_tiles[at] = new Tile { At = at, Mesh = m, Bounds = m.bounds };
        }

        private static void Late()
        {
            if (!Wanted || s_tiles.Count == 0) return;
            Camera cam = Camera.main;
            ZoneSystem zs = ZoneSystem.instance;
            if (cam == null || ZNet.instance == null) return;
            // Created on first draw, so VedrFar.SetTexture returns false until then.
            if (s_mat == null) s_mat = new Material(Shader.Find("Standard")) { name = "EBM far terrain", hideFlags = HideFlags.HideAndDontSave };
            GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
            // The loaded area draws its own ground: a tile whose every corner lies in a loaded zone is left out.
            int shown = 0;
            foreach (Tile t in s_tiles.Values)
            {
                Bounds b = t.Bounds;
                // Without a zone system every tile is shown. Corners are tested at height 0
                // because only the zone matters.
                t.Shown = zs == null || !(zs.IsZoneLoaded(new Vector3(b.min.x, 0f, b.min.z)) && zs.IsZoneLoaded(new Vector3(b.max.x, 0f, b.max.z))
                    && zs.IsZoneLoaded(new Vector3(b.min.x, 0f, b.max.z)) && zs.IsZoneLoaded(new Vector3(b.max.x, 0f, b.min.z)));
                if (!t.Shown) continue;
                // Tiles outside the frustum still count, so ownership does not change with the
                // camera's direction.
                shown++;
                if (!GeometryUtility.TestPlanesAABB(s_planes, b)) continue;
                var rp = new RenderParams(s_mat) { camera = cam, worldBounds = b, receiveShadows = true };
                // Vertices are already in world space, hence the identity matrix.
                Graphics.RenderMesh(rp, t.Mesh, 0, Matrix4x4.identity);
            }
            ShownViews = shown;
            SetOwned(shown > 0);
        }

        /// <summary>The snow and colour hooks a season mod (Vedr) gives the far terrain.</summary>
        internal static class VedrFar
        {
            /// <summary>
            /// Parameters: x, z, biome, height, base snow; the result is the snow amount.
            /// </summary>
            private static Func<float, float, Heightmap.Biome, float, float, float> s_snow;
            private static Func<Heightmap.Biome, Color32> s_colour;
            /// <summary>
            /// At 0, no biome has base snow.
            /// </summary>
            private static int s_classMask;

            /// <summary>finalG(x, z, biome, height, base snow) gives the snow amount 0..1.</summary>
            internal static void RegisterSnow(Func<float, float, Heightmap.Biome, float, float, float> finalG) { s_snow = finalG; Reupload("snow source registered"); }
            internal static void RegisterTrueColour(Func<Heightmap.Biome, Color32> trueColour) { s_colour = trueColour; Reupload("biome colour registered"); }
            /// <summary>Biomes (mask of Heightmap.Biome bits) treated as winter snow.</summary>
            internal static void SetClassMask(int biomeMask) { s_classMask = biomeMask; Reupload("winter snow class set"); }

            internal static bool SetTexture(string property, Texture tex)
            {
                // False before Late has created the material, for an empty name, or when the
                // shader lacks the property.
                if (s_mat == null || string.IsNullOrEmpty(property) || !s_mat.HasProperty(property)) return false;
                s_mat.SetTexture(property, tex);
                return true;
            }

            /// <summary>Every tile is built again (snow or colours changed).</summary>
            internal static void Reupload(string why)
            {
                // Tiles stay in the dictionary with a null mesh, so CoversPoint reports them as
                // uncovered until Update rebuilds them.
                foreach (Tile t in s_tiles.Values) if (t.Mesh != null) { UnityEngine.Object.Destroy(t.Mesh); t.Mesh = null; }
                EasyBakeLog.Debug("[FarTerrain] tiles rebuilt: " + why);
            }

            internal static float SnowAt(float x, float z, Heightmap.Biome b, float h)
            {
                // For example, a mask that includes the Mountain bit gives mountain vertices full
                // snow unless the hook changes it.
                float baseSnow = ((int)b & s_classMask) != 0 ? 1f : 0f;
                if (s_snow == null) return baseSnow;
                // The hook's result is clamped to 0..1. If it throws, the hook is dropped for good
                // and only base snow is used.
                try { return Mathf.Clamp01(s_snow(x, z, b, h, baseSnow)); }
                catch (Exception e) { s_snow = null; EasyBakeLog.Warn("[FarTerrain] the snow source threw, far terrain snow off: " + e.Message); return baseSnow; }
            }

            internal static Color32 Colour(Heightmap.Biome b)
            {
                // A throwing colour hook is dropped without a log entry, and the table below is
                // used from then on.
                if (s_colour != null) try { return s_colour(b); } catch { s_colour = null; }
                switch (b)
                {
                    case Heightmap.Biome.Meadows: return new Color32(96, 128, 48, 255);
                    case Heightmap.Biome.BlackForest: return new Color32(52, 70, 36, 255);
                    case Heightmap.Biome.Swamp: return new Color32(70, 64, 44, 255);
                    case Heightmap.Biome.Mountain: return new Color32(200, 204, 210, 255);
                    case Heightmap.Biome.Plains: return new Color32(170, 150, 80, 255);
                    case Heightmap.Biome.Ocean: return new Color32(40, 60, 80, 255);
                    // Any biome not listed above gets this colour.
                    default: return new Color32(110, 100, 90, 255);
                }
            }
        }
    }
}
