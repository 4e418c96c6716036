/*
 * Replaces the game's distant water plane with one grid mesh that wears a copy of the zone water
 * material and follows the player zone by zone. Tick is the per-frame entry. It copies the zone
 * template into the ring's material, refreshing it once a second, and builds the mesh again only
 * when the radius changes. It then hides the plane and moves the ring when the reference position
 * enters a new zone. When the set of zones with live water tiles changes, it rewrites only the
 * index buffer, leaving those cells out as a hole. Stop undoes all of it, and all state is static,
 * so Bind must run before Tick does anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    internal static class EbmWaterFarRing
    {
        /// <summary>
        /// Tick returns at once while these are still null, so nothing draws before Bind has run.
        /// </summary>
        internal static ConfigEntry<bool>  On;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> TessMax;
        /// <summary>
        /// Tune pushes these into the material; the lowest detail is clamped to the highest there,
        /// so TessMin 8 with TessMax 4 gives 4 for both.
        /// </summary>
        internal static ConfigEntry<float> TessMin;
        internal static ConfigEntry<float> DetailRange;

        private const string Sec = "44 - Water - Surface & Reflection";
        private const int    TileSize = 64;     // the wave noise is keyed to world x/z / 64
        /// <summary>
        /// Full height of the hand-set mesh bounds, so ±30 m around the ring object's origin, which
        /// Tick places 30 m up.
        /// </summary>
        private const float  WaveBoundsY = 60f;
        private const int    RingQueue = 2950;  // just before transparent 3000

        private static readonly Unity.Profiling.ProfilerMarker s_mark
            = new Unity.Profiling.ProfilerMarker("EBM water: far ring");

        /// <summary>
        /// s_mat is this ring's own copy of s_template; a different template object makes
        /// EnsureMaterial destroy and recopy it.
        /// </summary>
        private static Material  s_mat;
        private static Material  s_template;
        private static Mesh      s_mesh;
        private static GameObject s_go;
        private static MeshRenderer s_r;

        /// <summary>
        /// Sentinels: -1 never equals a configured radius (1000 to 6000), so the first EnsureMesh
        /// builds, and the short.MinValue cell makes the first Tick count as a move.
        /// </summary>
        private static float s_builtRadius = -1f;
        private static int   s_builtHole   = -1;
        private static Vector2s s_cell = new Vector2s(short.MinValue, short.MinValue);

        /// <summary>
        /// Dx and Dz are the cell's offset in zones from the centre cell, which RebuildHole adds to
        /// s_cell to get the zone it tests.
        /// </summary>
        private struct Quad { public short Dx, Dz; public int I0; }   // I0 = index of the top-left vertex
        /// <summary>
        /// s_quads holds every cell inside the radius and is filled once per mesh; s_tris is a
        /// reused index buffer refilled from it on each hole rebuild.
        /// </summary>
        private static readonly List<Quad> s_quads = new List<Quad>();
        private static readonly List<int> s_tris = new List<int>();
        /// <summary>
        /// Keys of the zones whose water was live at the last hole rebuild, plus a cache of which
        /// volumes are zone water.
        /// </summary>
        private static readonly HashSet<long> s_live = new HashSet<long>();
        private static readonly Dictionary<WaterVolume, bool> s_zoneWater = new Dictionary<WaterVolume, bool>();
        /// <summary>
        /// -1 never matches a real count, so the first LiveSignature call reports a change.
        /// </summary>
        private static int s_liveCount = -1;

        // the game's distant plane, hidden while we draw
        private static GameObject s_plane;
        /// <summary>
        /// True only when HidePlane deactivated the plane, so Stop re-enables only a plane this
        /// code hid.
        /// </summary>
        private static bool   s_weHid;
        private static float  s_planeScanAt;

        // shader re-copy (controls live), same pattern as the zone water
        private static float s_copyAt;

        // self-report
        private static int   p_recenters, p_frames, p_holeRebuilds, p_holeCells;
        /// <summary>
        /// Stopwatch tick totals for the report window; all but p_holeCells, which is current
        /// state, are reset after each report.
        /// </summary>
        private static long  p_ticks, p_worst, p_holeTicks, p_holeWorst;
        private static float s_logAt;
        private static bool  s_saidOn;
        /// <summary>
        /// Vertex row stride of the current grid (2h+2), used by AddQuad to reach the next row.
        /// </summary>
        private static int   s_side;

        internal static void Bind(ConfigFile config)
        {
            On = EbmConfigMove.Bind(config, Sec, "WaterFarRing", false,
                "Needs [40 - Shaders] WaterShader = true. The water past the loaded zones is drawn by EBM's " +
                "own water, on one mesh around you out to the ring radius, instead of the game's flat " +
                "distant plane: the same colours, depth look and sky reflection as the near water, so there " +
                "is no hard circle where they meet. The game's distant plane is hidden while this is on " +
                "(and WaterEdgeBlend / WaterEdgeCrossFade stand down). Off = the game's distant plane as before. Applies at once.");

            Radius = EbmConfigMove.Bind(config, Sec, "WaterFarRingRadius", 3000f,
                new ConfigDescription("With WaterFarRing: how far the far water reaches, metres. Range 1000 to 6000. Default 3000.",
                    new AcceptableValueRange<float>(1000f, 6000f)));

            TessMax = EbmConfigMove.Bind(config, Sec, "WaterFarRingTess", 16f,
                new ConfigDescription("With WaterFarRing: wave detail of the far water inside the detail range (tessellation factor per 64 m cell). Higher = finer distant waves, more GPU. Range 1 to 64. Default 16. Live.",
                    new AcceptableValueRange<float>(1f, 64f)));
            TessMin = EbmConfigMove.Bind(config, Sec, "WaterFarRingMinTess", 2f,
                new ConfigDescription("With WaterFarRing: the far water's lowest wave detail, out past the detail range (where fog hides it). Higher = wavier horizon, more GPU. Range 1 to 32. Default 2. Live.",
                    new AcceptableValueRange<float>(1f, 32f)));
            DetailRange = EbmConfigMove.Bind(config, Sec, "WaterFarRingDetailRange", 300f,
                new ConfigDescription("With WaterFarRing: metres from the camera over which the far water keeps its full wave detail before falling to the lowest. Range 64 to 2000. Default 300. Live.",
                    new AcceptableValueRange<float>(64f, 2000f)));

            // Toggling On clears s_saidOn so the next mesh build prints the startup line again.
            On.SettingChanged += (_, __) => s_saidOn = false;
            // Detail changes go straight into the material; Tune returns early if no material
            // exists yet.
            EventHandler again = (_, __) => Tune();
            TessMax.SettingChanged += again;
            TessMin.SettingChanged += again;
            DetailRange.SettingChanged += again;
        }

        /// <summary>
        /// True while the ring object exists and is active.
        /// </summary>
        internal static bool Drawing => s_go != null && s_go.activeSelf;

        internal static void Tick(bool waterShader)
        {
            if (On == null) return;
            bool want = On.Value && waterShader && ZNet.instance != null && ZoneSystem.instance != null;
            // Stop runs only if a ring or a hidden plane remains, so the off state costs nothing
            // per frame; the reason text tells the key being off apart from a missing shader or
            // world.
            if (!want) { if (s_go != null || s_weHid) Stop(On.Value ? "WaterShader off or no world" : "key off"); return; }

            long t0 = Stopwatch.GetTimestamp();
            using (s_mark.Auto())
            {
                // With no template and no earlier copy, the frame returns here, skipping the
                // timing counters and Report.
                if (!EnsureMaterial()) return;
                EnsureMesh();
                // Runs every frame because FindPlane may only find the plane later, and this hides
                // it again if something re-enabled it.
                HidePlane();

                // The ring is placed at zone coordinates times 64, e.g. zone (3,-2) puts it at
                // (192, 30, -128); only a zone change writes the transform.
                Vector2s still = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
                bool moved = still.x != s_cell.x || still.y != s_cell.y;
                if (moved)
                {
                    s_cell = still;
                    s_go.transform.position = new Vector3(still.x * TileSize, 30f, still.y * TileSize);
                    p_recenters++;
                }
                // After a move the same live zones fall under different cells, so the hole must be
                // cut again; lc becomes the stored count that the next frame compares against.
                if (LiveSignature(out int lc, out long ls) | moved || s_holeDirty)   // recentered, a zone's tile went
                    RebuildHole(lc);                                                 // live, or one was destroyed
            }
            long dt = Stopwatch.GetTimestamp() - t0;
            p_ticks += dt; if (dt > p_worst) p_worst = dt;
            p_frames++;
            Report();
        }

        private static bool EnsureMaterial()
        {
            Material t = EbmWater.ZoneTemplate();
            if (t == null) return s_mat != null; // template gone mid-tick: keep the last ring until it returns
            if (s_mat == null || s_template != t)
            {
                // Destroying the old copy first leaves one ring material per template change, and
                // the renderer is pointed at the new one.
                if (s_mat != null) UnityEngine.Object.Destroy(s_mat);
                s_mat = new Material(t) { name = "EBM water far ring" };
                s_template = t;
                s_copyAt = 0f;
                if (s_r != null) s_r.sharedMaterial = s_mat;
            }
            float now = Time.unscaledTime;
            if (now >= s_copyAt)
            {
                s_copyAt = now + 1f;         // pick up fresh zone uniforms (depth gradient, colours, opacity)
                // Tune must follow the copy, since the copy can bring back the template's values
                // for the very properties Tune sets.
                s_mat.CopyPropertiesFromMaterial(t);
                Tune();
            }
            return true;
        }

        private static void Tune()
        {
            // Each float goes through Set, which skips properties the current shader lacks.
            if (s_mat == null) return;
            s_mat.enableInstancing = false;
            s_mat.renderQueue = RingQueue;
            Set("_IsLod", 1f);                       // the shader's own LOD tessellation ramp
            Set("_Tess", TessMax.Value);
            // Min keeps the lowest detail at or below the highest, e.g. 8 and 4 give 4.
            Set("_IsLodMinTess", Mathf.Min(TessMin.Value, TessMax.Value));
            Set("_VisibleMaxDistance", DetailRange.Value);
            Set("_FiresClipmapMorph", 0f);           // never switch on for this mesh
        }

        private static void Set(string p, float v) { if (s_mat.HasProperty(p)) s_mat.SetFloat(p, v); }

        private static void EnsureMesh()
        {
            // Only a missing ring or a changed radius rebuilds the mesh; detail settings never do.
            if (s_go != null && Mathf.Approximately(s_builtRadius, Radius.Value)) return;

            // The near distance is only recorded and logged here.
            int near = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
            Mesh m = BuildGrid(Radius.Value, out int vcount, out int tcount);
            s_builtRadius = Radius.Value;
            s_builtHole = near;
            // A new mesh has every cell filled, so the hole must be cut again this tick.
            s_holeDirty = true;

            if (s_go == null)
            {
                // HideAndDontSave keeps the object out of the hierarchy, out of saves and alive
                // across scene loads.
                s_go = new GameObject("EBM water far ring") { hideFlags = HideFlags.HideAndDontSave };
                s_go.layer = WaterLayer();
                s_go.AddComponent<MeshFilter>();
                s_r = s_go.AddComponent<MeshRenderer>();
                s_r.sharedMaterial = s_mat;
                s_r.shadowCastingMode = ShadowCastingMode.Off;
                s_r.receiveShadows = false;
                s_r.lightProbeUsage = LightProbeUsage.Off;
                // Reflections blend the reflection probes around the ring object's own transform.
                s_r.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                s_r.probeAnchor = s_go.transform;
                s_r.allowOcclusionWhenDynamic = false;
                s_r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }
            // The new mesh is built before the old one is destroyed, and then the filter is
            // switched to it.
            if (s_mesh != null) UnityEngine.Object.Destroy(s_mesh);
            s_mesh = m;
            s_go.GetComponent<MeshFilter>().sharedMesh = m;

            s_cell = new Vector2s(short.MinValue, short.MinValue); // force a recenter on the next frame
            // Logs once per on-cycle; Stop and toggling On clear s_saidOn.
            if (!s_saidOn)
            {
                s_saidOn = true;
                EasyBakeLog.Info(string.Format("[Water] WaterFarRing on: EBM/Water draws the far water to {0:0} m on one mesh ({1:N0} vertices, {2:N0} triangles, 64 m cells, its hole follows the zones whose own water tile is live (1.2.471), near distance {3} zone(s)); tessellation {4:0.#} out to {5:0} m, then down to {6:0.#}; reflection: the zone tiles' probe (BlendProbes, anchored on the player); the game's distant plane {7}; WaterEdgeBlend / WaterEdgeCrossFade stand down while it draws",
                    Radius.Value, vcount, tcount, near, TessMax.Value, DetailRange.Value,
                    Mathf.Min(TessMin.Value, TessMax.Value),
                    FindPlane() != null ? "hidden" : "not found yet (hidden when it appears)"));
            }
        }

        // A (2h+2)x(2h+2) vertex grid, cell = 64 m, from -(h+0.5)*64 .. +(h+0.5)*64 around the cell centre,
        // keeping the cells whose centre is within `radius`.
        private static Mesh BuildGrid(float radius, out int vcount, out int tcount)
        {
            // For radius 3000, h = ceil(46.875) = 47, side = 96 and 9216 vertices; for 6000, h =
            // 94, side = 190 and 36100 vertices, still under the 65000 UInt16 limit.
            int h = Mathf.Max(1, Mathf.CeilToInt(radius / TileSize));
            int side = 2 * h + 2;
            vcount = side * side;
            var verts = new Vector3[vcount];
            var uv = new Vector2[vcount];
            var nrm = new Vector3[vcount];
            var col = new Color32[vcount];
            for (int i = 0; i < side; i++)
                for (int j = 0; j < side; j++)
                {
                    int k = i * side + j;
                    // Vertices sit on cell corners: j = 0 gives -(h+0.5)*64 and j = 2h+1 gives
                    // +(h+0.5)*64, so cell j spans 64 m centred on (j-h)*64.
                    float x = (j - h) * TileSize - TileSize * 0.5f;
                    float z = (i - h) * TileSize - TileSize * 0.5f;
                    verts[k] = new Vector3(x, 0f, z);
                    // UVs are local position in 64 m units.
                    uv[k] = new Vector2(x / TileSize, z / TileSize);
                    nrm[k] = Vector3.up;
                    col[k] = new Color32(255, 255, 255, 255);
                }

            float rr = radius * radius;
            s_quads.Clear();
            s_side = side;
            for (int i = 0; i < side - 1; i++)
                for (int j = 0; j < side - 1; j++)
                {
                    float cx = (j - h) * TileSize, cz = (i - h) * TileSize; // the cell centre around (0,0)
                    // Cells are kept by the distance of their centre, so edge cells reach up to
                    // half a cell past the radius.
                    if (cx * cx + cz * cz > rr) continue;
                    // Offsets run from -h to h on each axis, which fits in a short for any allowed
                    // radius.
                    s_quads.Add(new Quad { Dx = (short)(j - h), Dz = (short)(i - h), I0 = i * side + j });
                }

            s_tris.Clear();
            // Room for six indices per quad, the most a hole rebuild can add.
            s_tris.Capacity = Mathf.Max(s_tris.Capacity, s_quads.Count * 6);
            foreach (var q in s_quads) AddQuad(q);

            tcount = s_tris.Count / 3;
            var mesh = new Mesh { name = "EBM water far ring" };
            mesh.indexFormat = vcount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = verts;
            mesh.uv = uv;
            mesh.normals = nrm;
            mesh.colors32 = col;
            // Bounds are skipped here because they are set by hand below.
            mesh.SetTriangles(s_tris, 0, calculateBounds: false);
            float half = h * TileSize;
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(half * 2f, WaveBoundsY, half * 2f)); // vertical headroom for the gerstner waves
            // Keeping the mesh readable lets RebuildHole replace its triangles later without
            // touching the vertices.
            mesh.UploadMeshData(markNoLongerReadable: false);
            return mesh;
        }

        // one key per zone coordinate, for the live set and the signature
        private static long ZoneKey(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        private static bool IsZoneWater(WaterVolume v)
        {
            // Volumes without a surface never count as live water.
            if (v == null || v.m_waterSurface == null) return false;
            if (!s_zoneWater.TryGetValue(v, out bool zone))
            {
                zone = v.GetComponentInParent<ZNetView>(true) == null; // zone volumes; regions/water objects aren't
                // Destroyed volumes stay on as keys, so the cache is emptied once it passes 4096
                // entries to bound its size.
                if (s_zoneWater.Count > 4096) s_zoneWater.Clear();
                s_zoneWater[v] = zone;
            }
            // Only the zone-or-not answer is cached; whether the surface is enabled and active is
            // checked on every call.
            return zone && v.m_waterSurface.enabled && v.gameObject.activeInHierarchy;
        }

        // every zone whose water tile is up now, folded into a signature the hole rebuild can test for change
        private static bool LiveSignature(out int count, out long sig)
        {
            count = 0;
            sig = 0L;
            List<WaterVolume> all = WaterVolume.Instances;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    WaterVolume v = all[i];
                    if (!IsZoneWater(v)) continue;
                    // Two volumes in one zone add twice to both the count and the sum; the
                    // multiply wraps silently in unchecked arithmetic.
                    Vector2s z = ZoneSystem.GetZone(v.transform.position);
                    sig += ZoneKey(z.x, z.y) * -7046029254386353131L; // sum of per-zone hashes: order independent
                    count++;
                }
            // Compared against the values stored by the last RebuildHole.
            return count != s_liveCount || sig != s_liveSig;
        }

        private static void RebuildHole(int count)
        {
            long t0 = Stopwatch.GetTimestamp();
            // The same key and hash formula as LiveSignature, so the stored signature matches what
            // the next frame computes for an unchanged set.
            s_live.Clear();
            long sig = 0L;
            List<WaterVolume> all = WaterVolume.Instances;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    WaterVolume v = all[i];
                    if (!IsZoneWater(v)) continue;
                    Vector2s z = ZoneSystem.GetZone(v.transform.position);
                    long k = ZoneKey(z.x, z.y);
                    s_live.Add(k);
                    sig += k * -7046029254386353131L;
                }
            // The count comes from the caller's LiveSignature pass, not from this loop.
            s_liveCount = count;
            s_liveSig = sig;
            s_holeDirty = false;

            // Indices are rebuilt from every quad in the radius; a quad whose zone has live water
            // is left out, e.g. s_cell (10,5) with quad offset (-1,0) tests zone (9,5).
            s_tris.Clear();
            int cells = 0;
            foreach (var q in s_quads)
            {
                if (s_live.Contains(ZoneKey(s_cell.x + q.Dx, s_cell.y + q.Dz))) { cells++; continue; }
                AddQuad(q);
            }
            // Only the index buffer changes; the vertices stay as uploaded.
            if (s_mesh != null) s_mesh.SetTriangles(s_tris, 0, false);
            p_holeCells = cells;
            p_holeRebuilds++;
            long dt = Stopwatch.GetTimestamp() - t0;
            p_holeTicks += dt; if (dt > p_holeWorst) p_holeWorst = dt;
        }

        private static long s_liveSig;
        /// <summary>
        /// Set by EnsureMesh and Stop, cleared by RebuildHole, so a fresh mesh always gets its hole
        /// cut.
        /// </summary>
        private static bool s_holeDirty;

        private static void AddQuad(Quad q)
        {
            // a is the cell's first corner, b the next along the row, c and d the same one row on;
            // the two triangles share edge b–c.
            int a = q.I0, b = a + 1, c = a + s_side, d = c + 1;
            s_tris.Add(a); s_tris.Add(c); s_tris.Add(b);
            s_tris.Add(b); s_tris.Add(c); s_tris.Add(d);
        }

        private static int WaterLayer()
        {
            List<WaterVolume> all = WaterVolume.Instances;
            if (all != null)
                foreach (var v in all)
                    if (v != null && v.m_waterSurface != null)
                        return v.m_waterSurface.gameObject.layer; // same layer as the game's water (Water = 4)
            // Falls back to the layer named Water, or 4 if no such name exists.
            int l = LayerMask.NameToLayer("Water");
            return l < 0 ? 4 : l;
        }

        private static GameObject FindPlane()
        {
            // While the plane is not found, the scene is searched at most once per second.
            if (s_plane == null && Time.unscaledTime >= s_planeScanAt)
            {
                s_planeScanAt = Time.unscaledTime + 1f;
                // GameObject.Find returns only active objects, so this cached reference is what
                // lets Stop re-enable the plane after hiding it.
                s_plane = GameObject.Find("_GameMain/_Environment/WaterPlane");
            }
            return s_plane;
        }

        private static void HidePlane()
        {
            GameObject p = FindPlane();
            // A plane that was already inactive is left alone and not marked as hidden by this
            // code.
            if (p != null && p.activeSelf) { p.SetActive(false); s_weHid = true; }
        }

        private static void Stop(string why)
        {
            // Restores the plane only if this code hid it and it is still inactive.
            if (s_weHid && s_plane != null && !s_plane.activeSelf) s_plane.SetActive(true);
            bool had = s_go != null || s_weHid;
            s_weHid = false;
            if (s_go != null) { UnityEngine.Object.Destroy(s_go); s_go = null; s_r = null; }
            if (s_mesh != null) { UnityEngine.Object.Destroy(s_mesh); s_mesh = null; }
            if (s_mat != null) { UnityEngine.Object.Destroy(s_mat); s_mat = null; s_template = null; }
            // Resetting the sentinels makes the next wanted Tick copy, build, recentre and cut the
            // hole from scratch.
            s_builtRadius = -1f; s_builtHole = -1; s_saidOn = false; s_liveCount = -1; s_holeDirty = true;
            s_quads.Clear(); s_tris.Clear(); s_live.Clear(); s_zoneWater.Clear();
            // Logs only when a ring or a hidden plane was actually undone.
            if (had) EasyBakeLog.Info("[Water] WaterFarRing off (" + why + "): the game's distant plane is back");
        }

        private static void Report()
        {
            float now = Time.unscaledTime;
            if (now < s_logAt) return;
            // The first call only schedules the next report and zeroes the counters, so the first
            // window starts clean.
            bool first = s_logAt <= 0f;
            s_logAt = now + 30f;
            if (first) { p_recenters = p_frames = 0; p_ticks = p_worst = 0; return; }
            // Multiplying Stopwatch ticks by this gives milliseconds.
            double usPer = 1000.0 / Stopwatch.Frequency;
            EasyBakeLog.InfoFirst("water-far-ring",
                string.Format("[Water] WaterFarRing 30 s: {0} recenter(s) (one transform write each), tick avg {1:0.0000} ms/frame, worst {2:0.000} ms over {3} frame(s); plane {4}; hole (1.2.471, live zone water): {5} cell(s) now, {6} index rebuild(s), avg {7:0.000} ms, worst {8:0.000} ms; tess {9:0.#} / {10:0.#} past {11:0} m",
                    p_recenters, p_frames > 0 ? p_ticks * usPer / p_frames : 0, p_worst * usPer, p_frames,
                    s_plane == null ? "not found" : s_plane.activeSelf ? "SHOWING" : "hidden",
                    p_holeCells, p_holeRebuilds, p_holeRebuilds > 0 ? p_holeTicks * usPer / p_holeRebuilds : 0,
                    p_holeWorst * usPer, TessMax.Value, Mathf.Min(TessMin.Value, TessMax.Value), DetailRange.Value));
            // p_holeCells is left as is, since it describes the current hole rather than the
            // window.
            p_recenters = p_frames = 0; p_ticks = p_worst = 0;
            p_holeRebuilds = 0; p_holeTicks = p_holeWorst = 0;
        }
    }
}
