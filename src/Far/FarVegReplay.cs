/*
 * Recomputes, on any peer, the vegetation instances the game's placer puts in a zone, without
 * instantiating them, and turns them into FarVegInstance records. Init publishes the seed, the
 * grid geometry and the location clear areas, and bumps a world counter that drops each thread's
 * cached zone grids. PlaceZone then walks every vegetation entry through the placer's loop,
 * drawing from the random stream in the same order as the game. The zone grids are built from
 * installed ground sources on either the FAT or the vanilla path. After each placed instance it
 * skips the draws that prefab's Awake makes, a count taken from a Harmony census, a probe or fixed
 * per-entry values. The remaining methods compare the replay with the zone's real objects and
 * write per-entry reports and traces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Computes, on a peer, the same vegetation instances the game's placer produces, by
    /// consuming the random stream from the same seeds in the same order. Each placed
    /// instance also skips the draws its prefab's Awake makes (AwakeMode picks how that
    /// count is obtained). Diagnostics compare the replay with the real objects of a zone.
    /// </summary>
    internal static class FarVegReplay
    {
        /// <summary>
        /// Reported in the ready line Init logs; nothing else here reads it.
        /// </summary>
        internal const int Version = 2;

        /// <summary>True when the self-tested worker RNG may be used instead of UnityEngine.Random.</summary>
        internal static bool WorkerOk { get { return FarVegRngSelfTest.Trusted; } }

        /// <summary>
        /// Heightmap width in cells and metres per cell, copied from the zone prefab's Heightmap by
        /// Init; a grid holds (s_w + 1) squared vertices, so 64 cells of 1 m give 65 x 65 vertices
        /// over a 64 m zone.
        /// </summary>
        private static int s_w = 64;
        private static float s_scale = 1f;

        /// <summary>
        /// Packs zone x into the high 32 bits and zone z, reinterpreted as unsigned, into the low
        /// 32, so negative coordinates never collide: Key(1, -1) is 0x00000001FFFFFFFF.
        /// ZoneBlocks.CellKey packs cells the same way.
        /// </summary>
        internal static long Key(int zx, int zz) { return ((long)zx << 32) | (uint)zz; }

        // Location clear areas per zone: (x, z, exterior radius). Replaced whole by Init.
        private static volatile Dictionary<long, Vector3> s_clear =
            new Dictionary<long, Vector3>();
        /// <summary>
        /// Returns Vector3.zero for a zone with no recorded clear area; ReplayEntry reads a zero
        /// radius in z as no area, because its test needs clear.z above zero. It reads whichever
        /// dictionary Init last published.
        /// </summary>
        internal static Vector3 ClearOf(int zx, int zz)
        {
            Vector3 a;
            s_clear.TryGetValue(Key(zx, zz), out a);
            return a;
        }
        // The real decoration of the zone last read by ReadReal.
        private static readonly List<ZDO> s_zdos = new List<ZDO>();
        /// <summary>
        /// Scratch output for MatchZone, cleared before every use; together with s_zdos it means
        /// the match diagnostics must run one at a time.
        /// </summary>
        private static readonly List<FarVegInstance> s_matchList = new List<FarVegInstance>();

        /// <summary>True while the census has data to serve.</summary>
        internal static bool CensusActive { get { return s_awakeSnap.Count > 0; } }

        /// <summary>
        /// World seed captured by Init; ReplayEntry seeds every entry's stream from it.
        /// </summary>
        internal static int Seed
        {
            get { return s_seed; }
        }
        private static int s_seed;
        /// <summary>
        /// Set by Init; PlaceZoneCore and the match methods return early while it is null, so
        /// nothing is replayed before Init succeeds.
        /// </summary>
        private static volatile WorldGenerator s_gen;

        // Ground sources, installed before Init.
        internal static volatile FarZoneFn SrcZone;
        /// <summary>
        /// Optional: when set, BiomeOn passes it the corner-weighted biome and uses its answer
        /// instead; when null the weighted biome stands.
        /// </summary>
        internal static volatile FarBiomeAtFn SrcBiomeAt;
        /// <summary>
        /// Needed on both paths: AltBiomeOk reads its alt biomes at each group position, and the
        /// vanilla grid takes its corner biomes from it.
        /// </summary>
        internal static volatile FarSectorFn SrcSector;
        /// <summary>
        /// Needed on both paths for entries with InForest, whose value at a point must fall within
        /// ForestMin..ForestMax.
        /// </summary>
        internal static volatile FarForestFn SrcForest;
        /// <summary>
        /// Vanilla path only: the four corner biomes whose heights Vertex blends.
        /// </summary>
        internal static volatile VanBiomeFn SrcBiome;
        /// <summary>
        /// Vanilla path only: height and color of a biome at a world point; the color's alpha
        /// becomes the vegetation mask.
        /// </summary>
        internal static volatile VanBiomeHeightFn SrcBiomeHeight;
        // True when SrcZone is in use: the FAT path. False is the vanilla originals path.
        internal static bool FatPath { get { return SrcZone != null; } }

        /// <summary>
        /// 0, 1 or 2 as named by AwakeModeName; WordsFor turns it into the words skipped after each
        /// placed instance, unless the census has a count for the prefab.
        /// </summary>
        internal static volatile int AwakeMode = 1;

        /// <summary>
        /// When true, PlaceZone also runs entries with a negative Kind and records every placed
        /// footprint in a ZoneBlocks, so later candidates standing on them are rejected; those
        /// entries add no instances.
        /// </summary>
        internal static volatile bool EmulateBlocking = false;

        /// <summary>
        /// Cache of ProbeWords results keyed by prefab name hash, -1 for an unresolved count; Init
        /// sets it to null so the next probe measures again. PlaceZone passes it as is, so mode 2
        /// skips nothing until ProbeWords has run.
        /// </summary>
        private static volatile Dictionary<int, int> s_probe;
        /// <summary>
        /// Hit buffer for the downward raycast in MatchZoneTrace; colliders beyond the 64th on one
        /// line are not seen.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];

        /// <summary>
        /// When a thread's grid cache reaches this count, Ctx.At clears it whole rather than
        /// evicting single zones.
        /// </summary>
        private const int MaxCachedGrids = 256;
        /// <summary>
        /// Squared match distance for Score: a replayed instance pairs with a real object within
        /// 0.5 m on the ground plane.
        /// </summary>
        private const float MatchRadius2 = 0.25f;
        /// <summary>
        /// Largest number of generator steps tried when counting the words between two states; past
        /// it the count is stored as -1, unresolved.
        /// </summary>
        private const int MaxSteps = 256;

        // Bumped whenever the world changes; per-thread grid caches are dropped on mismatch.
        private static int s_world;
        /// <summary>
        /// Each thread keeps its own zone grids, so Vertex can fill NaN heights lazily without
        /// locks; the cache lives across PlaceZone calls on that thread.
        /// </summary>
        [System.ThreadStatic] private static Dictionary<long, Grid> t_grids;
        /// <summary>
        /// The s_world value t_grids was built for; NewCtx drops the cache when the two differ.
        /// </summary>
        [System.ThreadStatic] private static int t_world;

        /// <summary>
        /// Prefab name by stable hash, built once by PrefabName from ZNetScene and used only in
        /// diagnostic text.
        /// </summary>
        private static Dictionary<int, string> s_names;

        /// <summary>
        /// Set once CensusStart has run, whether or not it patched, so patching happens at most
        /// once.
        /// </summary>
        private static bool s_censusPatched;
        /// <summary>
        /// Depth of ZoneSystem.PlaceVegetation calls in progress; Instantiate is measured only
        /// while it is above zero.
        /// </summary>
        private static int s_inVeg;
        /// <summary>
        /// Nesting depth of patched Instantiate calls during vegetation placement; only the
        /// outermost call is measured, so draws made by objects an Awake instantiates count toward
        /// the outer prefab.
        /// </summary>
        private static int s_instDepth;
        /// <summary>
        /// Per-prefab-name totals, read only by CensusLine.
        /// </summary>
        private static readonly Dictionary<string, Census> s_census = new Dictionary<string, Census>();
        /// <summary>
        /// Awake word count per prefab hash: the first measured value, or -1 once two measurements
        /// disagree or one is unresolved. Written only from the patched Instantiate.
        /// </summary>
        private static readonly Dictionary<int, int> s_awake = new Dictionary<int, int>();
        /// <summary>
        /// Copy of s_awake republished whenever a value changes, so replay threads read a
        /// dictionary that is never changed after publication.
        /// </summary>
        private static volatile Dictionary<int, int> s_awakeSnap = new Dictionary<int, int>();

        /// <summary>Reads the world generator, the zone heightmap geometry and the location clear
        /// areas for the current world; false when the replay cannot run yet.</summary>
        internal static bool Init()
        {
            // Until these game singletons and the zone prefab exist, Init returns false and
            // changes nothing, so it can be called again later.
            WorldGenerator wg = WorldGenerator.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (wg == null || zs == null || zs.m_zonePrefab == null) return false;
            // A missing ground source names the gap and returns.
            {
                // The FAT path needs only SrcSector and SrcForest because SrcZone supplies heights
                // and biomes; the vanilla path also needs SrcBiome and SrcBiomeHeight. The string
                // is empty when nothing is missing, and Trim drops a trailing space such as the
                // one after SrcSector.
                string miss = SrcZone != null ? (SrcSector == null ? "SrcSector " : "") + (SrcForest == null ? "SrcForest" : "") : (SrcSector == null ? "SrcSector " : "") + (SrcForest == null ? "SrcForest " : "") + (SrcBiome == null ? "SrcBiome " : "") + (SrcBiomeHeight == null ? "SrcBiomeHeight" : "");
                if (miss.Length > 0) { EasyBakeLog.Info("[FarVeg] replay not ready: ground source(s) missing on the "
                    + (SrcZone != null ? "FAT" : "vanilla") + " path: " + miss.Trim() + "."); return false; }
            }
            // The grid geometry comes from this prefab's Heightmap, so vertex spacing follows the
            // zones the game builds.
            Heightmap hm = zs.m_zonePrefab.GetComponentInChildren<Heightmap>();
            if (hm == null) return false;
            if (hm.IsDistantLod) EasyBakeLog.Warn("[FarVeg] the zone prefab's Heightmap is a distant LOD; "
                + "the replay uses the non-distant build (vanilla zones never are).");
            // Every later grid and seed reads these; grids built with an older width stay cached
            // only until the s_world bump below drops them.
            s_w = hm.m_width; s_scale = hm.m_scale; s_seed = wg.GetSeed();
            Dictionary<long, Vector3> cl = new Dictionary<long, Vector3>();
            // Only locations flagged m_clearArea count. Each becomes (world x, world z, exterior
            // radius) under its zone's key, so a zone keeps one area, the last one enumerated.
            if (zs.m_locationInstances != null)
                foreach (var kv in zs.m_locationInstances)
                {
                    ZoneSystem.ZoneLocation loc = kv.Value.m_location;
                    if (loc != null && loc.m_clearArea)
                        cl[Key(kv.Key.x, kv.Key.y)] = new Vector3(kv.Value.m_position.x,
                            kv.Value.m_position.z, loc.m_exteriorRadius);
                }
            // The dictionary is published whole, so a concurrent ClearOf or PlaceZoneCore sees
            // either the old set or the new one, never a partly filled one.
            s_clear = cl; s_gen = wg;
            // Bumping the generation makes each thread's NewCtx discard grids built for the
            // previous world.
            System.Threading.Interlocked.Increment(ref s_world);
            // Probe counts belong to the previous world, so ProbeWords measures again on its next
            // call.
            s_probe = null;
            EasyBakeLog.Info("[FarVeg] replay v" + Version + " ready: seed " + s_seed + ", zone grid " + s_w + " x "
                + s_scale.ToString("0.##") + " m, " + cl.Count + " location clear area(s)"
                + (cl.Count == 0 ? " (none known on this peer)" : "") + ", "
                + "Awake words: " + AwakeModeName(AwakeMode) + " (the RNG path is named by the self-test line"
                + "); ground: " + (SrcZone != null ? "FAT (FatApi.FarSampleZone, FAT's real world generation)"
                                                   : "vanilla originals (reverse-patch snapshots)") + ".");
            return true;
        }

        /// <summary>
        /// Any value other than 1 or 2 gets the mode 0 label; WordsFor likewise skips nothing for
        /// such modes unless the census has a count.
        /// </summary>
        internal static string AwakeModeName(int m)
        {
            if (m == 2) return "probe-measured";
            return m == 1 ? "LodFadeInOut + fixed Awake draws (any generating peer, proven on a dedi 1.2.454)"
                          : "0 (no Awake draws: DISPROVEN 1.2.454, a dedi burns LodFadeInOut too)";
        }

        /// <summary>
        /// Example: an entry with LodFadeWords 2 and FixedWords 1 gives 3 under mode 1, unless the
        /// census measured 4 for its prefab, which then wins. A census value of -1 does not count
        /// and falls through to the mode.
        /// </summary>
        private static int WordsFor(FarVegKinds.Entry e, int mode,
            Dictionary<int, int> census, Dictionary<int, int> probe)
        {
            // A census measurement wins over every mode.
            int awake, w;
            if (census.TryGetValue(e.PrefabHash, out awake) && awake >= 0) return awake;
            if (mode == 1) return e.LodFadeWords + e.FixedWords;
            // Mode 2 uses the probe's count when there is one; otherwise no Awake draws.
            return (mode == 2 && probe != null && probe.TryGetValue(e.PrefabHash, out w) && w >= 0) ? w : 0;
        }

        // Instantiates one copy of each prefab in isolation and counts the random draws its
        // Awake makes; the random state and ZNetView.m_forceDisableInit are restored after.
        internal static Dictionary<int, int> ProbeWords()
        {
            // A cached result is returned as is, so each prefab is instantiated at most once per
            // world.
            Dictionary<int, int> p = s_probe;
            if (p != null) return p;
            p = new Dictionary<int, int>();
            Camera mc = Camera.main;
            // Copies appear 1000 m off the main camera on x and z, or off the world origin when
            // there is no main camera.
            Vector3 parked = (mc != null ? mc.transform.position : Vector3.zero) + new Vector3(1000f, 0f, 1000f);
            // The caller's random state and the init flag are saved here and restored in finally,
            // so probing leaves the game's stream where it was even if an Instantiate throws.
            Random.State outer = Random.state;
            bool forcedOff = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                for (int i = 0; i < FarVegKinds.Count; i++)
                {
                    GameObject pre = FarVegKinds.Prefab(i);
                    if (pre == null) continue;
                    int hash = pre.name.GetStableHashCode();
                    // Seeding from the loop index gives each prefab a fixed start state, so
                    // repeated probes see the same stream.
                    Random.InitState(20261118 + i);
                    // The state words read before and after Instantiate bracket every draw made
                    // between them, including any made before an exception.
                    int a0, a1, a2, a3; FarVegRngSelfTest.ReadState(out a0, out a1, out a2, out a3);
                    GameObject probe = null;
                    try { probe = UnityEngine.Object.Instantiate(pre, parked, Quaternion.identity); }
                    catch (Exception e) { EasyBakeLog.Debug("[FarVeg] probe " + pre.name + ": Instantiate threw " + e.GetType().Name); }
                    int b0, b1, b2, b3; FarVegRngSelfTest.ReadState(out b0, out b1, out b2, out b3);
                    // The copy is destroyed only after the second state read, so anything its
                    // destruction draws is not counted.
                    if (probe != null) UnityEngine.Object.DestroyImmediate(probe);
                    FarVegRng f = FarVegRng.FromState(a0, a1, a2, a3);
                    // Steps a generator from the before-state until it matches the after-state.
                    // Example: three draws in Awake stop the loop at n = 3; with no match the loop
                    // ends at n = 257 and -1 is stored.
                    int n = 0; while (!f.SameState(b0, b1, b2, b3) && n <= MaxSteps) { f.NextU32(); n++; }
                    // Keyed by the stable hash of the prefab name; a later prefab with the same
                    // name overwrites an earlier one.
                    p[hash] = n > MaxSteps ? -1 : n;
                }
            }
            finally { ZNetView.m_forceDisableInit = forcedOff; Random.state = outer; }
            s_probe = p;
            return p;
        }

        // A GRID is one zone's heightmap, cornered at its centre minus half its size.
        private sealed class Grid
        {
            /// <summary>
            /// Cx, Cz are the zone centre in world metres; Ox, Oz are the position of vertex (0,
            /// 0).
            /// </summary>
            public float Cx, Cz, Ox, Oz;
            /// <summary>
            /// Heights and 8-bit mask per vertex, stored with z as the row: index = iz * (s_w + 1)
            /// + ix. On the vanilla path NaN in H marks a vertex Vertex has not computed yet.
            /// </summary>
            public float[] H; public float[] M;
            /// <summary>
            /// B1..B4 are the vanilla corner biomes at (Ox,Oz), (Ox+size,Oz), (Ox,Oz+size) and
            /// (Ox+size,Oz+size); Same lets Vertex skip the blend; Edge is set when the sector
            /// corners differ; HaveOD marks OD as filled.
            /// </summary>
            public Heightmap.Biome B1, B2, B3, B4; public bool Same, Edge, HaveOD;
            /// <summary>
            /// Set only on the FAT path; elsewhere it keeps the enum's zero value, which adds
            /// nothing to PlaceZoneCore's biome prefilter.
            /// </summary>
            public Heightmap.Biome Painted;
            public WorldGenerator Gen;
            /// <summary>
            /// Sector corner biomes; BiomeWeighted and the prefilter read these, not B1..B4.
            /// </summary>
            public readonly Heightmap.Biome[] Corner = new Heightmap.Biome[4];
            /// <summary>
            /// Ocean depth at four corners, filled by EnsureOD in the order (0,size), (size,size),
            /// (size,0), (0,0) as x, z vertex indices.
            /// </summary>
            public readonly float[] OD = new float[4];
        }

        /// <summary>
        /// Per-call working set: the generator, the calling thread's grid cache and scratch buffers
        /// reused across entries, so a Ctx stays on the thread that made it.
        /// </summary>
        private sealed class Ctx
        {
            public WorldGenerator Gen;
            public Dictionary<long, Grid> Grids;
            /// <summary>
            /// Surround-check sums of the current entry; ReplayEntry clears it when each entry
            /// starts.
            /// </summary>
            public readonly List<float> TempVeg = new List<float>();
            /// <summary>
            /// One weight per biome index for BiomeWeighted; an index from BiomeHelpers.ToIndex of
            /// 10 or more would fall outside the array.
            /// </summary>
            public readonly float[] Weights = new float[10];

            /// <summary>
            /// Finds the grid of the zone holding (x, z), building and caching it on a miss; points
            /// outside the current zone, such as group members or TerrainDelta samples, pull in
            /// neighbouring zones.
            /// </summary>
            public Grid At(float x, float z)
            {
                int zx = ZoneCoord(x);
                int zz = ZoneCoord(z);
                long key = Key(zx, zz);
                Grid g;
                if (!Grids.TryGetValue(key, out g))
                {
                    // At the limit the whole cache is dropped before inserting, so a thread holds
                    // at most 256 grids.
                    if (Grids.Count >= MaxCachedGrids) Grids.Clear();
                    Grids[key] = g = NewGrid(Gen, zx, zz);
                }
                return g;
            }
        }

        private static Ctx NewCtx(WorldGenerator gen)
        {
            // The volatile read pairs with the Interlocked bump in Init, so a thread notices a new
            // world and rebuilds its cache.
            int w = System.Threading.Volatile.Read(ref s_world);
            if (t_grids == null || t_world != w) { t_grids = new Dictionary<long, Grid>(); t_world = w; }
            return new Ctx { Gen = gen, Grids = t_grids };
        }

        private static Grid NewGrid(WorldGenerator wg, int zx, int zz)
        {
            // buf is the vertex count per side, one more than the cell count.
            int sz = s_w, buf = sz + 1;
            float scale = s_scale;
            Grid g = new Grid { Gen = wg, Cx = zx * 64f, Cz = zz * 64f,
                                H = new float[buf * buf], M = new float[buf * buf] };
            // Computed in double before the cast. Example with 64 cells of 1 m: zone (2, -1) has
            // centre (128, -64) and corner (96, -96).
            g.Ox = g.Cx + (float)((double)sz * scale * -0.5);
            g.Oz = g.Cz + (float)((double)sz * scale * -0.5);
            FarZoneFn zfn = SrcZone;
            if (zfn != null)
            {
                // One bulk call for the whole zone.
                BiomeSector[] sec = new BiomeSector[4];
                bool edge; Heightmap.Biome painted;
                // The call fills H and M for all buf * buf vertices and writes the four sector
                // objects.
                if (zfn(zx, zz, sz, scale, g.H, g.M, sec, out edge, out painted))
                {
                    // The mask is quantized to 8 bits, as in Vertex.
                    for (int i = 0; i < g.M.Length; i++)
                        g.M[i] = Mathf.Round(Mathf.Clamp01(g.M[i]) * 255f) / 255f;
                    // A null sector leaves its corner as Ocean.
                    for (int c = 0; c < 4; c++) g.Corner[c] = sec[c] != null ? sec[c].Biome : Heightmap.Biome.Ocean;
                    // Edge and Painted come from the source; B1..B4 and Same stay unset here,
                    // since a height already filled makes Vertex return at once without blending.
                    g.Edge = edge; g.Painted = painted;
                    return g;
                }
                // A refused zone reads as deep ocean.
                for (int i = 0; i < g.H.Length; i++) { g.H[i] = -1000f; g.M[i] = 0f; }
                // Edge and Painted stay at their defaults; every height is -1000, so altitude
                // reads -1030 and ocean depth 1030 everywhere in the zone.
                for (int c = 0; c < 4; c++) g.Corner[c] = Heightmap.Biome.Ocean;
                return g;
            }
            // Heights are computed lazily by Vertex; NaN marks a vertex not yet computed.
            for (int i = 0; i < g.H.Length; i++) g.H[i] = float.NaN;
            // m is the zone size in metres; the corners are sampled at the grid's outer edges, one
            // zone size apart.
            float m = sz * scale;
            FarSectorFn sfn = SrcSector;
            VanBiomeFn bfn = SrcBiome;
            // Corner biomes from the sector source decide Edge and the biome test, while B1..B4
            // from the biome source decide heights; the two sets need not agree.
            g.Corner[0] = sfn(g.Ox, g.Oz).Biome; g.Corner[1] = sfn(g.Ox + m, g.Oz).Biome;
            g.Corner[2] = sfn(g.Ox, g.Oz + m).Biome; g.Corner[3] = sfn(g.Ox + m, g.Oz + m).Biome;
            g.B1 = bfn(g.Ox, g.Oz); g.B2 = bfn(g.Ox + m, g.Oz);
            g.B3 = bfn(g.Ox, g.Oz + m); g.B4 = bfn(g.Ox + m, g.Oz + m);
            g.Same = g.B3 == g.B1 && g.B2 == g.B1 && g.B4 == g.B1;
            // Edge: some corner's sector biome differs from corner 0's; ReplayEntry then requires
            // BiomeArea.Edge instead of Median.
            g.Edge = g.Corner[0] != g.Corner[1] || g.Corner[0] != g.Corner[2] || g.Corner[0] != g.Corner[3];
            return g;
        }
        // The engine's per-vertex chain: Same-biome fast path, else the SmoothStep-weighted
        // biome blend and color lerp. Computed once per vertex.
        private static int Vertex(Grid g, int i2, int i1)
        {
            // i2 is the x index and i1 the z index, each in 0..s_w.
            int sz = s_w, buf = sz + 1;
            int vi = i1 * buf + i2;
            // A stored number means the vertex is done; this memo makes lazy filling work and is
            // why grids stay per thread.
            if (!float.IsNaN(g.H[vi])) return vi;
            // tz weights along z and tx along x, both SmoothStep of the fraction across the
            // zone.
            float wz = g.Oz + i1 * s_scale; float tz = DUtils.SmoothStep(0.0f, 1f, i1 / (float)s_w);
            float wx = g.Ox + i2 * s_scale; float tx = DUtils.SmoothStep(0.0f, 1f, i2 / (float)s_w);
            // Heights come only from SrcBiomeHeight, so on the vanilla path this delegate must be
            // set before any grid is read.
            VanBiomeHeightFn h = SrcBiomeHeight;
            Color mc;
            float ht;
            // With one biome at all four corners the blend is skipped and one call supplies height
            // and color.
            if (g.Same) { ht = h(g.B1, wx, wz, out mc); }
            else
            {
                float b1 = h(g.B1, wx, wz, out Color b1c), b2 = h(g.B2, wx, wz, out Color b2c);
                float b3 = h(g.B3, wx, wz, out Color b3c), b4 = h(g.B4, wx, wz, out Color b4c);
                // Bilinear blend: along x from B1 to B2 on the low-z edge and from B3 to B4 on the
                // high-z edge, then between the two by tz; this costs four height calls per vertex
                // instead of one.
                ht = DUtils.Lerp(DUtils.Lerp(b1, b2, tx), DUtils.Lerp(b3, b4, tx), tz);
                // The color is blended with the same weights; only its alpha is kept, as the mask.
                mc = Color.Lerp(Color.Lerp(b1c, b2c, tx), Color.Lerp(b3c, b4c, tx), tz);
            }
            // The mask is stored quantized to 8 bits.
            g.M[vi] = Mathf.Round(Mathf.Clamp01(mc.a) * 255f) / 255f;
            g.H[vi] = ht;
            return vi;
        }
        private static void EnsureOD(Grid g)
        {
            // Filled once per grid, on first use by OceanDepthOn.
            if (g.HaveOD) return;
            int sz = s_w;
            // Depth below the 30 m level that SnapToWater also uses, never negative: a corner at
            // height 10 gives 20, one at 45 gives 0. Vertex fills vanilla heights still marked
            // NaN.
            g.OD[0] = Mathf.Max(0.0f, 30.0f - g.H[Vertex(g, 0, sz)]);
            g.OD[1] = Mathf.Max(0.0f, 30.0f - g.H[Vertex(g,sz, sz)]);
            g.OD[2] = Mathf.Max(0.0f, 30.0f - g.H[Vertex(g,sz,0)]);
            g.OD[3] = Mathf.Max(0.0f, 30.0f - g.H[Vertex(g,0,  0)]);
            g.HaveOD = true;
        }
        // Zone index of a world coordinate, computed in double.
        private static int ZoneCoord(float v) { return Mathf.FloorToInt((float)((v + 32.0) / 64.0)); }

        // Ground height and normal at (x, z), interpolated over the grid's triangles.
        private static float GroundOn(Grid g, float x, float z, out Vector3 normal)
        {
            int sz = s_w;
            float scale = s_scale;
            // fx, fz are cell coordinates from the grid corner. Example with 1 m cells: a point
            // 10.25 m east of the corner gives fx 10.25, cell 10, tx 0.25.
            float fx = (x - (g.Cx - sz * scale * 0.5f)) / scale;
            float fz = (z - (g.Cz - sz * scale * 0.5f)) / scale;
            // Cells are clamped to 0..s_w-1 so ix+1 and iz+1 stay on the grid; outside the zone tx
            // and tz are clamped too, so the edge triangle's height is returned rather than an
            // extrapolation.
            int ix = Mathf.Clamp(Mathf.FloorToInt(fx), 0, sz - 1);
            int iz = Mathf.Clamp(Mathf.FloorToInt(fz), 0, sz - 1);
            float tx = Mathf.Clamp01(fx - ix);
            float tz = Mathf.Clamp01(fz - iz);
            float h00 = g.H[Vertex(g, ix, iz)];
            float h10 = g.H[Vertex(g, ix + 1, iz)];
            float h01 = g.H[Vertex(g, ix, iz + 1)];
            float h11 = g.H[Vertex(g, ix + 1, iz + 1)];
            // Each cell splits along the diagonal from (ix+1, iz) to (ix, iz+1): the lower
            // triangle is anchored at h00, the upper at h11. Example tx = tz = 0.25: lower, h00 +
            // 0.25(h10 - h00) + 0.25(h01 - h00).
            if (tx + tz <= 1f)
            {
                // The normal is perpendicular to both triangle edges, with y equal to the cell
                // size so the height differences are scaled against the cell's width; ReplayEntry
                // compares its y with the tilt limits.
                normal = new Vector3(-(h10 - h00), scale, -(h01 - h00)).normalized;
                return h00 + tx * (h10 - h00) + tz * (h01 - h00);
            }
            normal = new Vector3(h01 - h11, scale, h10 - h11).normalized;
            return h11 + (1f - tx) * (h01 - h11) + (1f - tz) * (h10 - h11);
        }

        /// <summary>
        /// The override, when installed, receives the corner-weighted biome and may keep it.
        /// </summary>
        private static Heightmap.Biome BiomeOn(Ctx ctx, Grid g, Vector3 p)
        {
            Heightmap.Biome weighted = BiomeWeighted(ctx, g, p);
            FarBiomeAtFn at = SrcBiomeAt;
            if (at == null) return weighted;
            return at(p.x, p.z, weighted);
        }

        // The corner biomes weighted by distance, as the heightmap does.
        private static Heightmap.Biome BiomeWeighted(Ctx ctx, Grid g, Vector3 p)
        {
            // A zone of one biome needs no weighting.
            if (g.Corner[0] == g.Corner[1] && g.Corner[0] == g.Corner[2] && g.Corner[0] == g.Corner[3])
                return g.Corner[0];
            float size = s_w * s_scale;
            // u and v run 0..1 across the zone; the zone centre gives (0.5, 0.5).
            float u = (float)((double)(p.x - g.Cx) / size + 0.5);
            float v = (float)((double)(p.z - g.Cz) / size + 0.5);
            float[] weights = ctx.Weights;
            // Weights are reset on each call because the array is shared through Ctx.
            for (int i = 1; i < weights.Length; i++) weights[i] = 0f;
            // Corners sharing a biome add their weights. At the centre each corner is 0.7071 away,
            // giving (1.414 - 0.7071)^3 = 0.353 each, so a biome on two corners scores 0.706 and
            // wins.
            weights[BiomeHelpers.ToIndex(g.Corner[0])] += Dist(u, v, 0f, 0f);
            weights[BiomeHelpers.ToIndex(g.Corner[1])] += Dist(u, v, 1f, 0f);
            weights[BiomeHelpers.ToIndex(g.Corner[2])] += Dist(u, v, 0f, 1f);
            weights[BiomeHelpers.ToIndex(g.Corner[3])] += Dist(u, v, 1f, 1f);
            int best = 0;
            float bestWeight = -99999f;
            // Only a strictly greater weight replaces the best, so ties keep the lower index.
            for (int i = 1; i < weights.Length; i++)
            {
                if (weights[i] > bestWeight) { best = i; bestWeight = weights[i]; }
            }
            return BiomeHelpers.ToBiome((Heightmap.BiomeIndex)(byte)best);
        }

        /// <summary>
        /// The weight is the cube of 1.414 minus the distance: 2.827 at the corner itself, near 0
        /// at the opposite corner, negative beyond 1.414.
        /// </summary>
        private static float Dist(float x, float y, float rx, float ry)
        {
            float dx = x - rx;
            float dy = y - ry;
            float v = 1.414f - Mathf.Sqrt((float)((double)dx * dx + (double)dy * dy));
            return v * v * v;
        }

        /// <summary>
        /// Nearest-vertex lookup without interpolation: the point is shifted back half a metre on x
        /// and z, then rounded. Example with 64 cells of 1 m: 10 m east of centre gives 9.5 + 0.5 =
        /// 10, plus half (32), so vertex 42; indices are clamped to 0..s_w.
        /// </summary>
        private static float VegMaskOn(Grid g, Vector3 p)
        {
            float x = p.x - 0.5f;
            float z = p.z - 0.5f;
            int half = (s_w + 1) / 2;
            int ix = Mathf.FloorToInt((float)((double)(x - g.Cx) / s_scale + 0.5) + half);
            int iz = Mathf.FloorToInt((float)((double)(z - g.Cz) / s_scale + 0.5) + half);
            ix = Mathf.Clamp(ix, 0, s_w);
            iz = Mathf.Clamp(iz, 0, s_w);
            return g.M[Vertex(g, ix, iz)];
        }

        /// <summary>
        /// Rounds to the nearest vertex like VegMaskOn but without the half-metre shift, turns the
        /// index into a fraction of the zone, and blends the corner depths. Example: the zone
        /// centre gives index 32 of 64, so tx = tz = 0.5, the average of the four corners.
        /// </summary>
        private static float OceanDepthOn(Grid g, Vector3 p)
        {
            int half = s_w / 2;
            int ix = Mathf.FloorToInt((float)((double)(p.x - g.Cx) / s_scale + 0.5)) + half;
            int iz = Mathf.FloorToInt((float)((double)(p.z - g.Cz) / s_scale + 0.5)) + half;
            float tx = (float)ix / s_w;
            float tz = (float)iz / s_w;
            EnsureOD(g);
            return DUtils.Lerp(DUtils.Lerp(g.OD[3], g.OD[2], tx), DUtils.Lerp(g.OD[0], g.OD[1], tx), tz);
        }

        /// <summary>
        /// Instances are appended to outList, which is never cleared here.
        /// </summary>
        internal static void PlaceZone(Vector2s zone, List<FarVegInstance> outList)
        {
            PlaceZoneCore(zone, outList, AwakeMode, s_probe, null, null);
        }

        private static void PlaceZoneCore(Vector2s zone, List<FarVegInstance> outList, int awakeMode,
            Dictionary<int, int> probe, List<ValueTuple<int, int, int>> spans, Diag dg = null)
        {
            // Read once, so the whole call works with one generator even if Init runs meanwhile.
            WorldGenerator gen = s_gen;
            FarVegKinds.Entry[] entries = FarVegKinds.Entries;
            if (gen == null || entries.Length == 0 || outList == null) return;
            Ctx ctx = NewCtx(gen);
            // Uses the worker RNG when FarVegRngSelfTest's flag allows; otherwise
            // UnityEngine.Random, whose global state is saved here and put back in finally so the
            // game's stream is unchanged.
            Rng rng = new Rng { Unity = !WorkerOk };
            Random.State saved = default(Random.State);
            if (rng.Unity) saved = Random.state;
            try
            {
                Vector3 center = new Vector3(zone.x * 64f, 0f, zone.y * 64f);
                // The zone's own grid supplies the corner biomes for the prefilter; group members
                // may still land in neighbouring grids.
                Grid g = ctx.At(center.x, center.z);
                Vector3 clear;
                s_clear.TryGetValue(Key(zone.x, zone.y), out clear);
                // The census snapshot is read once, so counts published during the call do not mix
                // into it.
                Dictionary<int, int> census = s_awakeSnap;
                // A Diag decides emulation for itself; without one, EmulateBlocking applies.
                bool emulate = dg != null ? dg.Emulate : EmulateBlocking;
                ZoneBlocks zb = emulate ? new ZoneBlocks() : null;
                for (int i = 0; i < entries.Length; i++)
                {
                    FarVegKinds.Entry e = entries[i];
                    // Entries with a negative Kind add no output, so they run only to feed the
                    // emulated blockers.
                    if (e.Kind < 0 && !emulate) continue;
                    // Skips entries whose biome mask shares no bit with any corner biome or the
                    // painted biome; other entries lose no draws by this, since ReplayEntry
                    // reseeds for each entry.
                    if ((g.Corner[0] & e.Biome) == 0 && (g.Corner[1] & e.Biome) == 0 && (g.Corner[2] & e.Biome) == 0
                        && (g.Corner[3] & e.Biome) == 0 && (g.Painted & e.Biome) == 0) continue;
                    int start = outList.Count;
                    // A diag override tries one Awake count for all prefabs, adding each entry's
                    // FixedWords; otherwise WordsFor decides.
                    int words = dg != null && dg.WordsOverride >= 0 ? dg.WordsOverride + e.FixedWords
                                                                    : WordsFor(e, awakeMode, census, probe);
                    ReplayEntry(ctx, ref rng, e, zone, center, clear, words, outList, zb, dg);
                    // Each span is (entry index, first output index, end index) for
                    // MatchZoneDetail; an entry that placed nothing gives an empty span.
                    spans?.Add(new ValueTuple<int, int, int>(i, start, outList.Count));
                }
            }
            finally
            {
                if (rng.Unity) Random.state = saved;
            }
        }

        // The placer's per-entry loop: the same draws in the same order as the game.
        private static void ReplayEntry(Ctx ctx, ref Rng rng, FarVegKinds.Entry e, Vector2s zoneID, Vector3 zoneCenterPos,
            Vector3 clear, int awakeWords, List<FarVegInstance> into, ZoneBlocks zb = null, Diag dg = null)
        {
            // Output index where this entry starts, so the real-collider blocker can recognise
            // this entry's own earlier instances.
            int entryStart = into.Count;
            // Each entry reseeds from the world seed, the zone coordinates and the prefab hash, so
            // its stream does not depend on earlier entries; the int arithmetic wraps on overflow.
            rng.Init(s_seed + zoneID.x * 4271 + zoneID.y * 9187 + e.PrefabHash);
            int count = 1;
            // A Max below 1 is a single chance of one draw, and a value above Max ends the entry:
            // Max 0.3 with a draw of 0.5 places nothing.
            if (e.Max < 1f)
            {
                if (rng.Value() > e.Max) return;
            }
            else
            {
                // Otherwise a whole count from Min to Max inclusive: Min 2 and Max 4.5 truncate to
                // Range(2, 5), so 2, 3 or 4 groups.
                count = rng.Range((int)e.Min, (int)e.Max + 1);
            }
            // Tilt limits become limits on the ground normal's y: MaxTilt 30 needs at least cos 30
            // = 0.866, MinTilt 0 allows up to 1.
            float minNormalY = Mathf.Cos(Mathf.Deg2Rad * e.MaxTilt);
            float maxNormalY = Mathf.Cos(Mathf.Deg2Rad * e.MinTilt);
            // Group centres are drawn within this half-width of the zone centre, so GroupRadius 4
            // gives ±28 m; members may still reach 4 m further out.
            float range = 32f - e.GroupRadius;
            List<float> surroundVals = ctx.TempVeg;
            surroundVals.Clear();
            // With ForcePlacement the loop may try 50 times the target count; it ends early once
            // count groups have placed.
            int attempts = e.ForcePlacement ? count * 50 : count;
            int placedGroups = 0;
            for (int a = 0; a < attempts; a++)
            {
                // Draw count at the start of this attempt, shown as @w in trace lines.
                if (dg != null) dg.AttemptN = rng.N;
                Vector3 groupPos = new Vector3(rng.Range(zoneCenterPos.x - range, zoneCenterPos.x + range), 0f,
                                               rng.Range(zoneCenterPos.z - range, zoneCenterPos.z + range));
                // A rejected alt biome ends the attempt before the group size is drawn, so the
                // attempt costs just the two position draws.
                if (!AltBiomeOk(SrcSector(groupPos.x, groupPos.z), e))
                {
                    dg?.Note(e, a, -1, groupPos, "alt biome");
                    continue;
                }
                // Inclusive of GroupSizeMax.
                int groupSize = rng.Range(e.GroupSizeMin, e.GroupSizeMax + 1);
                bool placed = false;
                for (int m = 0; m < groupSize; m++)
                {
                    // Member 0 stands at the group centre; every other member spends two draws on
                    // its offset.
                    Vector3 p = m == 0 ? groupPos : RandomPointInRadius(ref rng, groupPos, e.GroupRadius);
                    // Yaw, scale and both tilts are drawn for each member before any check, so a
                    // rejected member still consumes them and the stream stays aligned.
                    float yaw = rng.Range(0, 360);
                    float scale = rng.Range(e.ScaleMin, e.ScaleMax);
                    float tiltX = rng.Range(-e.RandTilt, e.RandTilt);
                    float tiltZ = rng.Range(-e.RandTilt, e.RandTilt);
                    // Diagnostic blocking by real colliders, asked only for entries with
                    // BlockCheck.
                    if (e.BlockCheck && dg != null && dg.Blocked != null)
                    {
                        string by = dg.Blocked(p, e, into, entryStart);
                        if (by != null)
                        {
                            dg.Note(e, a, m, p, "BLOCKED by " + by);
                            continue;
                        }
                    }
                    // Emulated blocking against footprints placed earlier in this zone replay, by
                    // any entry.
                    if (e.BlockCheck && zb != null)
                    {
                        string by = zb.By(p.x, p.z);
                        if (by != null)
                        {
                            dg?.Note(e, a, m, p, "BLOCKED (emulated) by " + by);
                            continue;
                        }
                    }
                    Grid g = ctx.At(p.x, p.z);
                    Vector3 normal;
                    // Height and normal come from the grid of the zone the member landed in.
                    p.y = GroundOn(g, p.x, p.z, out normal);
                    Heightmap.Biome biome = BiomeOn(ctx, g, p);
                    // The area is a property of that whole grid: Edge when its sector corners
                    // differ, otherwise Median.
                    Heightmap.BiomeArea area = g.Edge ? Heightmap.BiomeArea.Edge : Heightmap.BiomeArea.Median;
                    // Only the traced entry pays for formatting Values, and only while the trace
                    // still has room.
                    if (dg != null && dg.TraceEntryIndex == e.Index && dg.Lines.Count < dg.TraceMax)
                        dg.Vals = Values(ctx, rng, e, g, p, normal, biome, area, minNormalY, maxNormalY);
                    if ((e.Biome & biome) == 0 || (e.BiomeArea & area) == 0)
                    {
                        dg?.Note(e, a, m, p, "biome/area");
                        continue;
                    }
                    // Altitude is measured from 30 m, the level SnapToWater also uses; ground at
                    // 35 is altitude 5.
                    float altitude = p.y - 30f;
                    if (altitude < e.MinAltitude || altitude > e.MaxAltitude)
                    {
                        dg?.Note(e, a, m, p, "altitude");
                        continue;
                    }
                    // Equal min and max disable the mask check; ocean depth below follows the same
                    // rule.
                    if (!e.MinVegetation.Equals(e.MaxVegetation))
                    {
                        float veg = VegMaskOn(g, p);
                        if (veg > e.MaxVegetation || veg < e.MinVegetation)
                        {
                            dg?.Note(e, a, m, p, "veg mask");
                            continue;
                        }
                    }
                    if (!e.MinOceanDepth.Equals(e.MaxOceanDepth))
                    {
                        float depth = OceanDepthOn(g, p);
                        if (depth < e.MinOceanDepth || depth > e.MaxOceanDepth)
                        {
                            dg?.Note(e, a, m, p, "ocean depth");
                            continue;
                        }
                    }
                    if (normal.y < minNormalY || normal.y > maxNormalY)
                    {
                        dg?.Note(e, a, m, p, "tilt");
                        continue;
                    }
                    // TerrainDelta spends 20 counted draws, and only for members reaching this
                    // check, so the order of these checks must match the placer's.
                    if (e.TerrainDeltaRadius > 0f)
                    {
                        float delta = TerrainDelta(ctx, ref rng, p, e.TerrainDeltaRadius);
                        if (delta > e.MaxTerrainDelta || delta < e.MinTerrainDelta)
                        {
                            dg?.Note(e, a, m, p, "terrain delta");
                            continue;
                        }
                    }
                    if (e.MinDistanceFromCenter > 0f || e.MaxDistanceFromCenter > 0f)
                    {
                        // Distance is measured from the world origin on the ground plane, not from
                        // the zone.
                        float dist = Utils.LengthXZ(p);
                        if ((e.MinDistanceFromCenter > 0f && dist < e.MinDistanceFromCenter)
                            || (e.MaxDistanceFromCenter > 0f && dist > e.MaxDistanceFromCenter))
                        {
                            dg?.Note(e, a, m, p, "distance");
                            continue;
                        }
                    }
                    if (e.InForest)
                    {
                        float forest = SrcForest(p.x, p.z);
                        if (forest < e.ForestMin || forest > e.ForestMax)
                        {
                            dg?.Note(e, a, m, p, "forest");
                            continue;
                        }
                    }
                    // Each candidate's weighted mask sum over SurroundCheckLayers rings of six
                    // samples is compared with the sums of earlier candidates of this entry. Ring
                    // distances are (layer + 1) / layers of SurroundCheckDistance: 2 layers and 10
                    // m give 5 m and 10 m.
                    if (e.SurroundCheckVegetation)
                    {
                        float sum = 0f;
                        for (int layer = 0; layer < e.SurroundCheckLayers; layer++)
                        {
                            float dist = (layer + 1) / (float)e.SurroundCheckLayers * e.SurroundCheckDistance;
                            for (int k = 0; k < 6; k++)
                            {
                                float ang = (float)(k / 6.0 * Mathf.PI * 2.0);
                                float veg = VegMaskOn(g, p + new Vector3(Mathf.Sin(ang) * dist, 0f, Mathf.Cos(ang) * dist));
                                float weight = (float)((1.0 - dist) / (e.SurroundCheckDistance * 2.0));
                                sum += veg * weight;
                            }
                        }
                        // The sum is kept even when the candidate is rejected below, so an entry's
                        // first nine candidates always fail and later ones are judged against all
                        // earlier ones.
                        surroundVals.Add(sum);
                        if (surroundVals.Count < 10)
                        {
                            dg?.Note(e, a, m, p, "surround < 10 samples");
                            continue;
                        }
                        float max = surroundVals.Max();
                        float avg = surroundVals.Average();
                        // Example: average 0.4, best 0.8 and SurroundBetterThanAverage 0.5 need a
                        // sum of at least 0.6.
                        float threshold = avg + (max - avg) * e.SurroundBetterThanAverage;
                        if (sum < threshold)
                        {
                            dg?.Note(e, a, m, p, "surround < avg");
                            continue;
                        }
                    }
                    // The clear area is tested as a square whose half-side is the radius, with
                    // open bounds; a zero radius means no area.
                    if (clear.z > 0f && p.x > clear.x - clear.z && p.x < clear.x + clear.z
                        && p.z > clear.y - clear.z && p.z < clear.y + clear.z)
                    {
                        dg?.Note(e, a, m, p, "clear area (zone location)");
                        continue;
                    }
                    // Diagnostic clear areas rebuilt from LocationProxy objects, tested the same
                    // way.
                    if (dg != null && dg.Clear != null && InClear(dg.Clear, p))
                    {
                        dg.Note(e, a, m, p, "clear area (LocationProxy)");
                        continue;
                    }
                    // SnapToWater replaces the ground height with 30 m before the offset is added.
                    if (e.SnapToWater) p.y = 30f;
                    p.y += e.GroundOffset;
                    float outTiltX = tiltX;
                    float outTiltZ = tiltZ;
                    bool groundTilt = false;
                    Quaternion groundRot = Quaternion.identity;
                    // The ground tilt chance draws only when above zero, and only for members that
                    // passed every check.
                    if (e.ChanceToUseGroundTilt > 0f && rng.Value() <= e.ChanceToUseGroundTilt)
                    {
                        // Up is the ground normal and forward is the yawed forward vector crossed
                        // with it.
                        groundRot = Quaternion.LookRotation(
                            Vector3.Cross(normal, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward), normal);
                        groundTilt = true;
                    }
                    // The footprint is registered with the rotation the instance actually gets,
                    // before yaw is overwritten from the ground rotation's Euler angles.
                    if (zb != null && e.Shapes.Length != 0)
                        zb.Add(p, groundTilt ? groundRot : Quaternion.Euler(tiltX, yaw, tiltZ), scale, e);
                    if (groundTilt)
                    {
                        Vector3 euler = groundRot.eulerAngles;
                        yaw = euler.y;
                        outTiltX = euler.x;
                        outTiltZ = euler.z;
                    }
                    // Entries with a negative Kind stop here: they still block and still skip
                    // Awake words, but add no instance.
                    if (e.Kind >= 0)
                        into.Add(new FarVegInstance { Kind = e.Kind, Pos = p, Yaw = yaw, Scale = scale, TiltX = outTiltX, TiltZ = outTiltZ });
                    dg?.Note(e, a, m, p, "PLACED");
                    // Consumes the words the placed prefab's Awake takes in the game, so the next
                    // member's draws line up.
                    rng.Skip(awakeWords);
                    placed = true;
                }
                // A group counts once if any of its members placed.
                if (placed) placedGroups++;
                if (placedGroups >= count) break;
            }
        }

        /// <summary>
        /// With AltBiomeParent set, the sector must list an alt biome of that name, and no list
        /// means no match. Any listed alt biome naming this entry in m_blockVegetationNames then
        /// rejects it.
        /// </summary>
        private static bool AltBiomeOk(BiomeSector sector, FarVegKinds.Entry e)
        {
            List<AltBiome> alts = sector.AltBiomes;
            if (e.AltBiomeParent != null)
            {
                bool found = false;
                if (alts != null)
                    for (int i = 0; i < alts.Count && !found; i++)
                        found = alts[i].m_name == e.AltBiomeParent;
                if (!found) return false;
            }
            if (alts != null)
                for (int i = 0; i < alts.Count; i++)
                    if (alts[i].m_blockVegetationNames.Contains(e.Name)) return false;
            return true;
        }

        /// <summary>
        /// Angle first, then a distance uniform in 0..radius; sin goes to x and cos to z. Both
        /// draws are spent whether or not the point is later rejected.
        /// </summary>
        private static Vector3 RandomPointInRadius(ref Rng rng, Vector3 center, float radius)
        {
            float ang = (float)(rng.Value() * (double)Mathf.PI * 2.0);
            float dist = rng.Range(0f, radius);
            return center + new Vector3(Mathf.Sin(ang) * dist, 0f, Mathf.Cos(ang) * dist);
        }

        /// <summary>
        /// Samples 10 points in a disc of the given radius around the candidate and returns the
        /// highest ground height minus the lowest; each InsideUnitCircle counts as two draws, 20 in
        /// all. Samples may fall in neighbouring zones, which ctx.At builds as needed.
        /// </summary>
        private static float TerrainDelta(Ctx ctx, ref Rng rng, Vector3 center, float radius)
        {
            float max = -999999f;
            float min = 999999f;
            for (int i = 0; i < 10; i++)
            {
                Vector2 d = rng.InsideUnitCircle() * radius;
                float x = center.x + d.x;
                float z = center.z + d.y;
                Vector3 normal;
                float h = GroundOn(ctx.At(x, z), x, z, out normal);
                if (h < min) min = h;
                if (h > max) max = h;
            }
            return max - min;
        }

        /// <summary>
        /// Counts the zone's real decoration, how much of it the replay matched within 0.5 m, and
        /// the replayed instances left unmatched; all three stay zero without a generator or
        /// ZDOMan. It shares s_zdos and s_matchList, so calls must not overlap.
        /// </summary>
        internal static void MatchZone(Vector2s zone, out int real, out int matched, out int extra)
        {
            real = 0; matched = 0; extra = 0;
            if (s_gen == null || ZDOMan.instance == null) return;
            ReadReal(zone);
            s_matchList.Clear(); PlaceZoneCore(zone, s_matchList, AwakeMode, s_probe, null);
            Score(s_matchList, out real, out matched, out extra, null, null);
        }
        // The real vegetation objects whose position lies in the zone.
        private static void ReadReal(Vector2s zone)
        {
            s_zdos.Clear();
            List<ZDO> ring = new List<ZDO>();
            // SimulationDistance(0, 0) limits the search to the zone's own sector; objects are
            // then kept only when their kind is known and their position rounds to this zone.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), ring, null);
            foreach (ZDO z in ring)
            {
                if (z == null || FarVegKinds.KindOfPrefabHash(z.GetPrefab()) < 0) continue;
                Vector3 p = z.GetPosition();
                if (ZoneCoord(p.x) == zone.x && ZoneCoord(p.z) == zone.y) s_zdos.Add(z);
            }
        }

        // Matches each real object to the first unused replayed instance of its kind within the radius.
        private static void Score(List<FarVegInstance> list, out int real, out int matched, out int extra,
            int[] usedBy, float[] nearestReal)
        {
            real = s_zdos.Count;
            matched = 0;
            extra = 0;
            bool[] used = new bool[list.Count];
            // Greedy: each real object, in ZDO order, takes the first unused replayed instance of
            // its kind within the radius; a closer instance later in the list is not preferred.
            for (int r = 0; r < s_zdos.Count; r++)
            {
                int kind = FarVegKinds.KindOfPrefabHash(s_zdos[r].GetPrefab());
                Vector3 rp = s_zdos[r].GetPosition();
                for (int i = 0; i < list.Count; i++)
                {
                    if (used[i] || list[i].Kind != kind) continue;
                    float dx = list[i].Pos.x - rp.x;
                    float dz = list[i].Pos.z - rp.z;
                    if (dx * dx + dz * dz <= MatchRadius2)
                    {
                        used[i] = true;
                        if (usedBy != null) usedBy[i] = r;
                        matched++;
                        break;
                    }
                }
            }
            // extra counts replayed instances no real object claimed.
            for (int i = 0; i < used.Length; i++)
            {
                if (!used[i]) extra++;
                if (nearestReal == null) continue;
                // The nearest real object of the same kind is measured whether or not it was
                // matched; -1 when the zone has none of that kind.
                float best = float.MaxValue;
                foreach (ZDO z in s_zdos)
                {
                    if (FarVegKinds.KindOfPrefabHash(z.GetPrefab()) != list[i].Kind) continue;
                    Vector3 rp = z.GetPosition();
                    float dx = list[i].Pos.x - rp.x;
                    float dz = list[i].Pos.z - rp.z;
                    best = Mathf.Min(best, dx * dx + dz * dz);
                }
                nearestReal[i] = best == float.MaxValue ? -1f : Mathf.Sqrt(best);
            }
        }

        internal static string MatchZoneDetail(Vector2s zone)
        {
            // Reports one zone's match under each Awake mode, then for the best mode each entry's
            // replayed and matched counts and first miss, and finally the real objects left
            // unmatched, by kind.
            if (s_gen == null || ZDOMan.instance == null || FarVegKinds.Entries.Length == 0) return "not ready";
            ReadReal(zone);
            // ProbeWords instantiates prefabs, which Unity allows only on the main thread.
            Dictionary<int, int> probe = ProbeWords();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(string.Format("zone ({0},{1}) real {2}", zone.x, zone.y, s_zdos.Count));
            int bestMode = 0;
            int bestMatched = -1;
            int real, matched, extra;
            for (int mode = 0; mode <= 2; mode++)
            {
                List<FarVegInstance> trial = new List<FarVegInstance>();
                PlaceZoneCore(zone, trial, mode, probe, null, null);
                Score(trial, out real, out matched, out extra, null, null);
                sb.Append(string.Format("; mode {0} ({1}): matched {2} extra {3}", mode, AwakeModeName(mode), matched, extra));
                // Only a strictly greater match count switches, so ties keep the lower mode.
                if (matched > bestMatched) { bestMatched = matched; bestMode = mode; }
            }
            List<FarVegInstance> list = new List<FarVegInstance>();
            List<ValueTuple<int, int, int>> spans = new List<ValueTuple<int, int, int>>();
            // The best mode is replayed again with spans, so each entry's slice of the list can be
            // scored.
            PlaceZoneCore(zone, list, bestMode, probe, spans, null);
            int[] usedBy = new int[list.Count];
            for (int i = 0; i < usedBy.Length; i++) usedBy[i] = -1;
            float[] nearest = new float[list.Count];
            Score(list, out real, out matched, out extra, usedBy, nearest);
            FarVegKinds.Entry[] entries = FarVegKinds.Entries;
            sb.Append(string.Format(" || best mode {0}, per entry:", bestMode));
            foreach (ValueTuple<int, int, int> span in spans)
            {
                // Entries that placed nothing, or that only feed blockers, are left out of the
                // report.
                if (span.Item3 == span.Item2 || entries[span.Item1].Kind < 0) continue;
                FarVegKinds.Entry e = entries[span.Item1];
                int hits = 0;
                int firstMiss = -1;
                for (int i = span.Item2; i < span.Item3; i++)
                {
                    if (usedBy[i] >= 0) hits++;
                    else if (firstMiss < 0) firstMiss = i;
                }
                int pw;
                sb.Append(string.Format(" [{0} #{1} words L{2}/P{3}: {4} replayed, {5} matched",
                    FarVegKinds.Name(e.Kind), e.Index, e.LodFadeWords, probe.TryGetValue(e.PrefabHash, out pw) ? pw : -2,
                    span.Item3 - span.Item2, hits));
                if (firstMiss >= 0)
                    sb.Append(string.Format(", first miss #{0} at ({1:0.0},{2:0.0}) y {3:0.00}, nearest real same kind {4:0.00} m",
                        firstMiss - span.Item2, list[firstMiss].Pos.x, list[firstMiss].Pos.z, list[firstMiss].Pos.y, nearest[firstMiss]));
                sb.Append(']');
            }
            // Real objects claimed by some instance; the rest are counted by kind below.
            HashSet<int> matchedReal = new HashSet<int>();
            foreach (int r in usedBy)
                if (r >= 0) matchedReal.Add(r);
            Dictionary<int, int> unmatched = new Dictionary<int, int>();
            for (int r = 0; r < s_zdos.Count; r++)
            {
                if (matchedReal.Contains(r)) continue;
                int kind = FarVegKinds.KindOfPrefabHash(s_zdos[r].GetPrefab());
                int n;
                unmatched[kind] = (unmatched.TryGetValue(kind, out n) ? n : 0) + 1;
            }
            if (unmatched.Count > 0)
                sb.Append(" || real unmatched: " + string.Join(", ",
                    unmatched.Select(kv => string.Format("{0} {1}", FarVegKinds.Name(kv.Key), kv.Value))));
            return sb.ToString();
        }

        /// <summary>
        /// Builds trace text for one candidate: each check's measured value, its range, and + or -
        /// for pass or fail. It recomputes values ReplayEntry computes again afterwards; only
        /// terrain delta would draw.
        /// </summary>
        private static string Values(Ctx ctx, Rng rng, FarVegKinds.Entry e, Grid g, Vector3 p, Vector3 normal,
            Heightmap.Biome biome, Heightmap.BiomeArea area, float minNormalY, float maxNormalY)
        {
            string P(bool ok) { return ok ? "+" : "-"; }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(string.Format("biome {0}{1} area {2}{3}", biome, P((e.Biome & biome) != 0), area, P((e.BiomeArea & area) != 0)));
            float alt = p.y - 30f;
            sb.Append(string.Format(" alt {0:0.00} [{1:0.#}..{2:0.#}]{3}", alt, e.MinAltitude, e.MaxAltitude,
                P(alt >= e.MinAltitude && alt <= e.MaxAltitude)));
            if (!e.MinVegetation.Equals(e.MaxVegetation))
            {
                float vm = VegMaskOn(g, p);
                sb.Append(string.Format(" vm {0:0.000} [{1:0.##}..{2:0.##}]{3}", vm, e.MinVegetation, e.MaxVegetation,
                    P(vm >= e.MinVegetation && vm <= e.MaxVegetation)));
            }
            if (!e.MinOceanDepth.Equals(e.MaxOceanDepth))
            {
                float od = OceanDepthOn(g, p);
                sb.Append(string.Format(" od {0:0.00} [{1:0.#}..{2:0.#}]{3}", od, e.MinOceanDepth, e.MaxOceanDepth,
                    P(od >= e.MinOceanDepth && od <= e.MaxOceanDepth)));
            }
            sb.Append(string.Format(" ny {0:0.0000} [{1:0.0000}..{2:0.0000}]{3}", normal.y, minNormalY, maxNormalY,
                P(normal.y >= minNormalY && normal.y <= maxNormalY)));
            if (e.TerrainDeltaRadius > 0f)
            {
                // With UnityEngine.Random, sampling delta here would advance the global stream
                // mid-replay, so it is skipped.
                if (rng.Unity)
                {
                    sb.Append(" delta (main-thread RNG: not traced)");
                }
                else
                {
                    // Draws on a copy of the Rng struct rather than the one ReplayEntry goes on to
                    // use.
                    Rng copy = rng;
                    float delta = TerrainDelta(ctx, ref copy, p, e.TerrainDeltaRadius);
                    sb.Append(string.Format(" delta {0:0.00} r{1:0.#} [{2:0.##}..{3:0.##}]{4}", delta, e.TerrainDeltaRadius,
                        e.MinTerrainDelta, e.MaxTerrainDelta, P(delta >= e.MinTerrainDelta && delta <= e.MaxTerrainDelta)));
                }
            }
            if (e.MinDistanceFromCenter > 0f || e.MaxDistanceFromCenter > 0f)
                sb.Append(string.Format(" dist {0:0} [{1:0}..{2:0}]", Utils.LengthXZ(p), e.MinDistanceFromCenter, e.MaxDistanceFromCenter));
            if (e.InForest)
            {
                float ff = SrcForest(p.x, p.z);
                sb.Append(string.Format(" ff {0:0.000} [{1:0.##}..{2:0.##}]{3}", ff, e.ForestMin, e.ForestMax,
                    P(ff >= e.ForestMin && ff <= e.ForestMax)));
            }
            if (e.SurroundCheckVegetation) sb.Append(" surround-check");
            if (e.BlockCheck) sb.Append(" blockCheck");
            return sb.ToString();
        }

        /// <summary>
        /// The same open square test as the zone clear area, over any number of areas.
        /// </summary>
        private static bool InClear(List<Vector3> areas, Vector3 p)
        {
            foreach (Vector3 c in areas)
                if (p.x > c.x - c.z && p.x < c.x + c.z && p.z > c.y - c.z && p.z < c.y + c.z) return true;
            return false;
        }

        internal static string MatchZoneTrace(Vector2s zone, string prefabName, int maxLines = 40)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (s_gen == null || zs == null || ZDOMan.instance == null || FarVegKinds.Entries.Length == 0) return "not ready";
            ReadReal(zone);
            List<ZDO> near = new List<ZDO>();
            // A 3 x 3 sector search around the zone, used to find location proxies and the real
            // objects nearest a candidate.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 1, false), near, null);
            List<Vector3> clears = new List<Vector3>();
            int proxyHash = "LocationProxy".GetStableHashCode();
            List<string> locations = new List<string>();
            foreach (ZDO z in near)
            {
                // Only LocationProxy objects inside the zone are kept; each is resolved to a
                // ZoneLocation by comparing its stored location hash with each location prefab
                // name's stable hash.
                if (z == null || z.GetPrefab() != proxyHash) continue;
                Vector3 lp = z.GetPosition();
                if (ZoneCoord(lp.x) != zone.x || ZoneCoord(lp.z) != zone.y) continue;
                int locHash = z.GetInt(ZDOVars.s_location, 0);
                foreach (ZoneSystem.ZoneLocation loc in zs.m_locations)
                {
                    if (loc == null || string.IsNullOrEmpty(loc.m_prefabName) || loc.m_prefabName.GetStableHashCode() != locHash) continue;
                    locations.Add(string.Format("{0} at ({1:0.0},{2:0.0}) clearArea {3} r {4:0.#}",
                        loc.m_prefabName, lp.x, lp.z, loc.m_clearArea, loc.m_exteriorRadius));
                    // Clear areas take the proxy's position and the location's exterior radius, in
                    // the (x, z, radius) layout InClear reads.
                    if (loc.m_clearArea) clears.Add(new Vector3(lp.x, lp.z, loc.m_exteriorRadius));
                    break;
                }
            }
            // First vegetation entry index per prefab.
            Dictionary<int, int> first = new Dictionary<int, int>();
            for (int i = 0; i < zs.m_vegetation.Count; i++)
            {
                ZoneSystem.ZoneVegetation veg = zs.m_vegetation[i];
                if (veg == null || veg.m_prefab == null || !veg.m_enable) continue;
                int hash = veg.m_prefab.name.GetStableHashCode();
                // Only the first enabled entry per prefab is kept, so a prefab in several entries
                // ranks by its earliest.
                if (!first.ContainsKey(hash)) first[hash] = i;
            }
            // Layers the downward raycast tests for blockers.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            string zoneRootName = zs.m_zonePrefab != null ? zs.m_zonePrefab.name : "_Zone";
            Func<Vector3, FarVegKinds.Entry, List<FarVegInstance>, int, string> blocked =
                (Vector3 p, FarVegKinds.Entry e, List<FarVegInstance> into, int entryStart) =>
            {
                // Casts down from 2000 m above the candidate over 10000 m, collecting up to 64
                // hits.
                int hitCount = Physics.RaycastNonAlloc(new Vector3(p.x, p.y + 2000f, p.z), Vector3.down, s_hits, 10000f, mask);
                for (int h = 0; h < hitCount; h++)
                {
                    Collider col = s_hits[h].collider;
                    if (col == null) continue;
                    ZNetView nview = col.GetComponentInParent<ZNetView>();
                    ZDO zdo = nview != null ? nview.GetZDO() : null;
                    Transform root = col.transform;
                    // Walks up to the object just below the zone root, or to the top, so a hit is
                    // named by its placed object rather than a sub-collider.
                    while (root.parent != null && !root.parent.name.StartsWith(zoneRootName, StringComparison.Ordinal))
                        root = root.parent;
                    string name = root.name;
                    int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
                    // Strips "(Clone)" so a hit without a ZDO can be hashed like a prefab name.
                    if (clone >= 0) name = name.Substring(0, clone);
                    name = name.Trim();
                    int hash = zdo != null ? zdo.GetPrefab() : name.GetStableHashCode();
                    string label = (zdo != null ? PrefabName(hash) : name + " (no ZDO)") + " layer " + LayerMask.LayerToName(col.gameObject.layer);
                    Vector3 at = zdo != null ? zdo.GetPosition() : root.position;
                    // Objects standing outside the zone are passed over.
                    if (ZoneCoord(at.x) != zone.x || ZoneCoord(at.z) != zone.y) continue;
                    int entryIndex;
                    // A non-vegetation object blocks, and so does one from an earlier entry;
                    // objects of later entries fall through and do not block.
                    if (!first.TryGetValue(hash, out entryIndex)) return "non-vegetation " + label;
                    if (entryIndex < e.Index) return string.Format("earlier entry #{0} {1}", entryIndex, label);
                    // A same-prefab hit blocks only where this entry already placed an instance
                    // within 0.1 m during this replay.
                    if (hash == e.PrefabHash)
                    {
                        Vector3 own = zdo != null ? zdo.GetPosition() : root.position;
                        for (int k = entryStart; k < into.Count; k++)
                        {
                            float dx = into[k].Pos.x - own.x;
                            float dz = into[k].Pos.z - own.z;
                            if (dx * dx + dz * dz <= 0.01f) return "own earlier instance " + label;
                        }
                    }
                }
                return null;
            };
            // Names the two real objects nearest a candidate, with distances, for trace lines.
            Func<Vector3, string> realAt = (Vector3 p) =>
            {
                List<ValueTuple<ZDO, float>> closest = near.Where(z => z != null)
                    .Select(z => new ValueTuple<ZDO, float>(z, Mathf.Sqrt(
                        (z.GetPosition().x - p.x) * (z.GetPosition().x - p.x) + (z.GetPosition().z - p.z) * (z.GetPosition().z - p.z))))
                    .OrderBy(t => t.Item2).Take(2).ToList();
                return string.Join(", ", closest.Select(t => string.Format("{0} {1:0.00} m", PrefabName(t.Item1.GetPrefab()), t.Item2)));
            };
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(string.Format("zone ({0},{1}) real {2}; locations: {3}", zone.x, zone.y, s_zdos.Count,
                locations.Count > 0 ? string.Join("; ", locations) : "none"));
            int real, matched, extra;
            // Runs A to E: no extras, proxy clear areas, real-collider blocking with clear areas,
            // emulated blocking, and emulated blocking with clear areas.
            foreach ((string Label, Diag Diag) run in new (string, Diag)[]
            {
                ("A as shipped", null),
                ("B + clear areas", new Diag { Clear = clears }),
                ("C + clear areas + IsBlocked(real colliders)", new Diag { Clear = clears, Blocked = blocked }),
                ("D + IsBlocked EMULATED (shippable, no clear areas)", new Diag { Emulate = true }),
                ("E = D + clear areas", new Diag { Emulate = true, Clear = clears }),
            })
            {
                List<FarVegInstance> list = new List<FarVegInstance>();
                PlaceZoneCore(zone, list, AwakeMode, s_probe, null, run.Diag);
                Score(list, out real, out matched, out extra, null, null);
                sb.Append(string.Format("; {0}: matched {1}/{2} extra {3}", run.Label, matched, s_zdos.Count, extra));
            }
            // Sweeps variant C (real colliders) and D (emulated) with k = 0 to 3 Awake words, plus
            // FixedWords, for every prefab.
            sb.Append(" || k-sweep:");
            foreach (string variant in new[] { "C", "D" })
            {
                for (int k = 0; k <= 3; k++)
                {
                    Diag diag = variant == "C"
                        ? new Diag { Clear = clears, Blocked = blocked, WordsOverride = k }
                        : new Diag { Emulate = true, WordsOverride = k };
                    List<FarVegInstance> list = new List<FarVegInstance>();
                    PlaceZoneCore(zone, list, AwakeMode, s_probe, null, diag);
                    Score(list, out real, out matched, out extra, null, null);
                    sb.Append(string.Format(" {0} k={1} {2}/{3}", variant, k, matched, s_zdos.Count));
                }
            }
            // The traced entry is the first whose kind name equals prefabName; with none, the
            // report ends here.
            int index = -1;
            foreach (FarVegKinds.Entry e in FarVegKinds.Entries)
            {
                if (FarVegKinds.Name(e.Kind) == prefabName) { index = e.Index; break; }
            }
            if (index < 0) return sb.Append(" || no replayed entry for " + prefabName).ToString();
            // Prints the rules of every entry with that kind name, not only the traced one.
            foreach (FarVegKinds.Entry e in FarVegKinds.Entries)
            {
                if (FarVegKinds.Name(e.Kind) != prefabName) continue;
                sb.Append(string.Format(" || RULES #{0} \"{1}\": count {2:0.##}..{3:0.##} force {4} group {5}..{6} r {7:0.#} biome {8} area {9} alt {10:0.#}..{11:0.#} tilt {12:0.#}..{13:0.#} delta r{14:0.#} {15:0.##}..{16:0.##} forest {17} {18:0.##}..{19:0.##} veg {20:0.##}..{21:0.##} ocean {22:0.#}..{23:0.#} block {24} groundTilt {25:0.##} surround {26} altParent {27} words L{28}",
                    e.Index, e.Name, e.Min, e.Max, e.ForcePlacement, e.GroupSizeMin, e.GroupSizeMax, e.GroupRadius, e.Biome, e.BiomeArea,
                    e.MinAltitude, e.MaxAltitude, e.MinTilt, e.MaxTilt, e.TerrainDeltaRadius, e.MinTerrainDelta, e.MaxTerrainDelta,
                    e.InForest, e.ForestMin, e.ForestMax, e.MinVegetation, e.MaxVegetation, e.MinOceanDepth, e.MaxOceanDepth,
                    e.BlockCheck, e.ChanceToUseGroundTilt, e.SurroundCheckVegetation, e.AltBiomeParent ?? "-", e.LodFadeWords));
            }
            foreach ((string Label, Diag Diag) run in new (string, Diag)[]
            {
                ("A", new Diag()),
                ("C", new Diag { Clear = clears, Blocked = blocked }),
                ("D", new Diag { Emulate = true }),
            })
            {
                // Each trace run records lines for the traced entry only, up to maxLines; its
                // instance list is thrown away.
                run.Diag.TraceEntryIndex = index;
                run.Diag.TraceMax = maxLines;
                run.Diag.RealAt = realAt;
                PlaceZoneCore(zone, new List<FarVegInstance>(), AwakeMode, s_probe, null, run.Diag);
                sb.Append(string.Format(" || TRACE {0} {1} #{2}: ", run.Label, prefabName, index)).Append(string.Join(" ; ", run.Diag.Lines));
            }
            return sb.ToString();
        }

        private static string PrefabName(int hash)
        {
            // Built on the first call once ZNetScene exists; before that a hash prints as #hash
            // and the build is tried again on the next call. Duplicate names keep the last prefab.
            if (s_names == null && ZNetScene.instance != null)
            {
                s_names = new Dictionary<int, string>();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    if (go != null) s_names[go.name.GetStableHashCode()] = go.name;
            }
            string name;
            if (s_names == null || !s_names.TryGetValue(hash, out name)) return "#" + hash.ToString();
            return name;
        }

        // Census: counts the random draws of each Object.Instantiate made while inside
        // ZoneSystem.PlaceVegetation.
        internal static void CensusStart()
        {
            if (s_censusPatched) return;
            // Only the three-argument Instantiate overload is patched and measured.
            System.Reflection.MethodInfo inst = AccessTools.Method(typeof(UnityEngine.Object), "Instantiate",
                new Type[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion) });
            System.Reflection.MethodInfo place = AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
            if (inst == null || place == null)
            {
                EasyBakeLog.Info(string.Format("[FarVeg] census stands down: Object.Instantiate {0}, ZoneSystem.PlaceVegetation {1}.",
                    inst != null, place != null));
                // Marked done even without patching, so a missing method is logged only once.
                s_censusPatched = true;
                return;
            }
            Harmony harmony = new Harmony("com.example.BelriNia.FarVegCensus");
            // The finalizer runs even when PlaceVegetation throws, so the nesting counters cannot
            // stay raised.
            harmony.Patch(place, prefix: new HarmonyMethod(typeof(FarVegReplay), "PlacePrefix"),
                finalizer: new HarmonyMethod(typeof(FarVegReplay), "PlaceFinalizer"));
            harmony.Patch(inst, prefix: new HarmonyMethod(typeof(FarVegReplay), "InstPrefix"),
                postfix: new HarmonyMethod(typeof(FarVegReplay), "InstPostfix"));
            s_censusPatched = true;
            EasyBakeLog.Info("[FarVeg] draw census on: Object.Instantiate measured while inside ZoneSystem.PlaceVegetation (its IL untouched); counts go to the replay.");
        }

        private static void PlacePrefix()
        {
            // Counts nesting, so a nested placement call still reads as inside.
            s_inVeg++;
        }

        private static Exception PlaceFinalizer(Exception __exception)
        {
            // Never goes below zero; the Instantiate depth is reset as well, in case an exception
            // skipped a postfix. Returning __exception leaves any exception as it was.
            if (s_inVeg > 0) s_inVeg--;
            s_instDepth = 0;
            return __exception;
        }

        private static void InstPrefix(UnityEngine.Object original, out CensusState __state)
        {
            __state = default(CensusState);
            // Outside vegetation placement nothing is counted. Inside, each call raises the depth,
            // but only the outermost call on a GameObject stores the before-state.
            if (s_inVeg <= 0 || s_instDepth++ > 0 || !(original is GameObject)) return;
            __state.Measure = true;
            FarVegRngSelfTest.ReadState(out __state.A, out __state.B, out __state.C, out __state.D);
        }

        private static void InstPostfix(UnityEngine.Object original, CensusState __state)
        {
            // Lowers the depth the prefix raised.
            if (s_inVeg > 0 && s_instDepth > 0) s_instDepth--;
            if (!__state.Measure) return;
            GameObject go = original as GameObject;
            if (go == null) return;
            int b0, b1, b2, b3;
            FarVegRngSelfTest.ReadState(out b0, out b1, out b2, out b3);
            int draws = 0;
            FarVegRng f = FarVegRng.FromState(__state.A, __state.B, __state.C, __state.D);
            // The same stepping as ProbeWords, from the before-state to the after-state, giving up
            // after MaxSteps.
            while (!f.SameState(b0, b1, b2, b3) && draws <= MaxSteps) { f.NextU32(); draws++; }
            Census c;
            if (!s_census.TryGetValue(go.name, out c)) s_census[go.name] = c = new Census();
            c.Calls++;
            int hash = go.name.GetStableHashCode();
            int prev;
            // int.MinValue marks a prefab not measured before.
            int before = s_awake.TryGetValue(hash, out prev) ? prev : int.MinValue;
            if (draws > MaxSteps)
            {
                c.Unresolved++;
                s_awake[hash] = -1;
            }
            else
            {
                c.MinDraws = Math.Min(c.MinDraws, draws);
                c.MaxDraws = Math.Max(c.MaxDraws, draws);
                // The first count is kept; any different later count, or an unresolved one, turns
                // it to -1 for good. Example: 3, then 3, then 4 leaves -1.
                if (before == int.MinValue) s_awake[hash] = draws;
                else if (before != draws) s_awake[hash] = -1;
            }
            int now;
            // A fresh copy is published only when the value changed, so steady measurements
            // allocate nothing.
            if (!s_awake.TryGetValue(hash, out now) || now != before)
                s_awakeSnap = new Dictionary<int, int>(s_awake);
        }

        internal static string CensusLine()
        {
            // Empty until the census has measured something.
            if (s_census.Count == 0) return "";
            int total = s_census.Values.Sum(c => c.Calls);
            // Lists prefabs that drew at least once or went unresolved, most instantiated first; a
            // minimum of - means every measurement was unresolved.
            List<string> drawing = s_census
                .Where(kv => kv.Value.MaxDraws > 0 || kv.Value.Unresolved > 0)
                .OrderByDescending(kv => kv.Value.Calls)
                .Select(kv => string.Format("{0} x{1}: words {2}..{3}{4}", kv.Key, kv.Value.Calls,
                    kv.Value.MinDraws == int.MaxValue ? "-" : kv.Value.MinDraws.ToString(), kv.Value.MaxDraws,
                    kv.Value.Unresolved > 0 ? string.Format(", {0} unresolved", kv.Value.Unresolved) : ""))
                .ToList();
            return string.Format("{0} prefab(s), {1} instance(s) measured; ", s_census.Count, total)
                + (drawing.Count > 0 ? "drawing: " + string.Join("; ", drawing) : "none draws in Awake");
        }

        // Emulated placement blocking: footprints of already placed instances on a 4 m cell grid.
        internal sealed class ZoneBlocks
        {
            /// <summary>
            /// Cell size of the spatial index, in metres.
            /// </summary>
            private const float Cell = 4f;
            /// <summary>
            /// Each placed item: position, rotation, scale and entry, whose FootR and Shapes give
            /// its footprint.
            /// </summary>
            private readonly List<ValueTuple<Vector3, Quaternion, float, FarVegKinds.Entry>> m_items =
                new List<ValueTuple<Vector3, Quaternion, float, FarVegKinds.Entry>>();
            /// <summary>
            /// Cell key to the indices of items whose footprint square touches the cell.
            /// </summary>
            private readonly Dictionary<long, List<int>> m_cells = new Dictionary<long, List<int>>();

            private static long CellKey(int cx, int cz) { return ((long)cx << 32) | (uint)cz; }

            /// <summary>
            /// Registers the item in each cell its footprint's bounding square touches. Example: x
            /// = 10 with radius 3 spans 7..13, so cells 1 to 3.
            /// </summary>
            public void Add(Vector3 p, Quaternion q, float s, FarVegKinds.Entry e)
            {
                float r = e.FootR * s;
                int index = m_items.Count;
                m_items.Add(new ValueTuple<Vector3, Quaternion, float, FarVegKinds.Entry>(p, q, s, e));
                int x0 = Mathf.FloorToInt((p.x - r) / Cell);
                int x1 = Mathf.FloorToInt((p.x + r) / Cell);
                int z0 = Mathf.FloorToInt((p.z - r) / Cell);
                int z1 = Mathf.FloorToInt((p.z + r) / Cell);
                for (int cz = z0; cz <= z1; cz++)
                {
                    for (int cx = x0; cx <= x1; cx++)
                    {
                        long key = CellKey(cx, cz);
                        List<int> cell;
                        if (!m_cells.TryGetValue(key, out cell)) m_cells[key] = cell = new List<int>(4);
                        cell.Add(index);
                    }
                }
            }

            public bool Blocked(float x, float z) { return By(x, z) != null; }

            /// <summary>
            /// Looks only in the cell holding the point, which Add filled for every item whose
            /// bounding square covers it; a circle test on the footprint radius precedes the exact
            /// shape tests. Returns a description of the first blocking shape, or null.
            /// </summary>
            public string By(float x, float z)
            {
                List<int> cell;
                if (!m_cells.TryGetValue(CellKey(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out cell)) return null;
                foreach (int index in cell)
                {
                    ValueTuple<Vector3, Quaternion, float, FarVegKinds.Entry> item = m_items[index];
                    float r = item.Item4.FootR * item.Item3;
                    float dx = x - item.Item1.x;
                    float dz = z - item.Item1.z;
                    if (dx * dx + dz * dz > r * r) continue;
                    foreach (FarVegKinds.Shape sh in item.Item4.Shapes)
                    {
                        if (!LineHits(sh, item.Item1, item.Item2, item.Item3, x, z)) continue;
                        // Type codes: 0 sphere, 1 capsule, 2 box, 3 mesh, 4 convex; LineHits sends
                        // every code other than 0, 1, 3 and 4 to the box test.
                        string type = sh.Type == 0 ? "sphere" : sh.Type == 1 ? "capsule" : sh.Type == 2 ? "box" : sh.Type == 3 ? "mesh" : "convex";
                        return string.Format("{0} {1} at ({2:0.00},{3:0.00}) {4:0.00} m", sh.Owner, type,
                            item.Item1.x, item.Item1.z, Mathf.Sqrt(dx * dx + dz * dz));
                    }
                }
                return null;
            }

            /// <summary>
            /// Shape-local point to world: scale, then rotate, then offset by the placed position.
            /// </summary>
            private static Vector3 W(Vector3 v, Vector3 p, Quaternion q, float s) { return p + q * (v * s); }

            /// <summary>
            /// Twice the signed area of triangle o, a, b on the plane; positive when o to a to b
            /// turns counter-clockwise.
            /// </summary>
            private static float Cross(Vector2 o, Vector2 a, Vector2 b)
            {
                return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
            }

            // Whether a vertical line at (x, z) hits the shape placed at p, rotated q, scaled s.
            private static bool LineHits(FarVegKinds.Shape sh, Vector3 p, Quaternion q, float s, float x, float z)
            {
                switch (sh.Type)
                {
                    // Sphere: a vertical line hits it when the point lies within the scaled radius
                    // of the centre on the ground plane.
                    case 0:
                    {
                        Vector3 c = W(sh.A, p, q, s);
                        float r = sh.R * s;
                        float dx = x - c.x;
                        float dz = z - c.z;
                        return dx * dx + dz * dz <= r * r;
                    }
                    // Capsule: ground-plane distance from the point to the projected axis segment,
                    // compared with the scaled radius; a near-vertical axis collapses to end a.
                    case 1:
                    {
                        Vector3 a = W(sh.A, p, q, s);
                        Vector3 b = W(sh.B, p, q, s);
                        float r = sh.R * s;
                        float abx = b.x - a.x;
                        float abz = b.z - a.z;
                        float apx = x - a.x;
                        float apz = z - a.z;
                        float len2 = abx * abx + abz * abz;
                        float t = len2 > 1e-09f ? Mathf.Clamp01((apx * abx + apz * abz) / len2) : 0f;
                        float ex = apx - t * abx;
                        float ez = apz - t * abz;
                        return ex * ex + ez * ez <= r * r;
                    }
                    // Mesh: Pts holds triangles three points at a time, and the point hits when it
                    // lies in any triangle's ground projection, edges included, whichever way the
                    // triangle winds. Points left over beyond a multiple of three are ignored.
                    case 3:
                    {
                        Vector3[] pts = sh.Pts;
                        for (int i = 0; i + 2 < pts.Length; i += 3)
                        {
                            Vector3 v0 = W(pts[i], p, q, s);
                            Vector3 v1 = W(pts[i + 1], p, q, s);
                            Vector3 v2 = W(pts[i + 2], p, q, s);
                            float d0 = (x - v1.x) * (v0.z - v1.z) - (v0.x - v1.x) * (z - v1.z);
                            float d1 = (x - v2.x) * (v1.z - v2.z) - (v1.x - v2.x) * (z - v2.z);
                            float d2 = (x - v0.x) * (v2.z - v0.z) - (v2.x - v0.x) * (z - v0.z);
                            bool neg = d0 < 0f || d1 < 0f || d2 < 0f;
                            bool pos = d0 > 0f || d1 > 0f || d2 > 0f;
                            if (!(neg && pos)) return true;
                        }
                        return false;
                    }
                    // Convex: projects the points to the ground plane and builds their hull.
                    case 4:
                    {
                        int n = sh.Pts.Length;
                        if (n < 3) return false;
                        Vector2[] pts = new Vector2[n];
                        for (int i = 0; i < n; i++)
                        {
                            Vector3 w = W(sh.Pts[i], p, q, s);
                            pts[i] = new Vector2(w.x, w.z);
                        }
                        Array.Sort(pts, (u1, u2) => u1.x != u2.x ? u1.x.CompareTo(u2.x) : u1.y.CompareTo(u2.y));
                        // Monotone chain convex hull.
                        Vector2[] hull = new Vector2[2 * n];
                        int k = 0;
                        for (int i = 0; i < n; i++)
                        {
                            while (k >= 2 && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0f) k--;
                            hull[k++] = pts[i];
                        }
                        // The upper chain may not pop below lower, which keeps the lower chain
                        // intact; the hull ends by repeating its first point, so the edge loop
                        // below closes.
                        int lower = k + 1;
                        for (int i = n - 2; i >= 0; i--)
                        {
                            while (k >= lower && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0f) k--;
                            hull[k++] = pts[i];
                        }
                        Vector2 pt = new Vector2(x, z);
                        // The hull runs counter-clockwise, so a point strictly right of any edge
                        // is outside; points on an edge count as inside.
                        for (int i = 0; i + 1 < k; i++)
                            if (Cross(hull[i], hull[i + 1], pt) < 0f) return false;
                        return k >= 3;
                    }
                    default:
                    {
                        // Oriented box: slab test of the vertical line against the three axes.
                        Vector3 c = W(sh.A, p, q, s);
                        // d is the offset to the point at the box centre's height; the vertical
                        // line is then (x, c.y + t, z).
                        Vector3 d = new Vector3(x, c.y, z) - c;
                        float tMin = float.NegativeInfinity;
                        float tMax = float.PositiveInfinity;
                        // U, V and W act as half-extents: the box spans -1..1 along each, after
                        // rotation and scale.
                        Vector3[] axes = { q * (sh.U * s), q * (sh.V * s), q * (sh.W * s) };
                        for (int i = 0; i < 3; i++)
                        {
                            float len2 = axes[i].sqrMagnitude;
                            // A zero-length axis makes the box flat, and it counts as a miss.
                            if (len2 < 1e-12f) return false;
                            // The coordinate along this axis is proj + t * slope and must stay
                            // within -1..1.
                            float proj = Vector3.Dot(d, axes[i]) / len2;
                            float slope = axes[i].y / len2;
                            // An axis with no vertical part gives a constant coordinate, so the
                            // point is simply inside or outside that slab.
                            if (Mathf.Abs(slope) < 1e-09f)
                            {
                                if (proj < -1f || proj > 1f) return false;
                            }
                            else
                            {
                                // Otherwise the slab bounds t to an interval; all intervals are
                                // intersected, and an empty one is a miss.
                                float t0 = (-1f - proj) / slope;
                                float t1 = (1f - proj) / slope;
                                if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; }
                                if (t0 > tMin) tMin = t0;
                                if (t1 < tMax) tMax = t1;
                                if (tMin > tMax) return false;
                            }
                        }
                        return true;
                    }
                }
            }
        }

        // Either the self-tested worker RNG or UnityEngine.Random; N counts the draws.
        private struct Rng
        {
            /// <summary>
            /// True selects UnityEngine.Random; PlaceZoneCore sets it from WorkerOk.
            /// </summary>
            public bool Unity;
            public FarVegRng R;
            /// <summary>
            /// Draws counted since Init, for trace lines; it counts calls as weighted here, not the
            /// generator's own steps.
            /// </summary>
            public int N;

            public void Init(int seed)
            {
                // Resetting N ties trace positions to the current entry's stream.
                N = 0;
                if (Unity) { Random.InitState(seed); return; }
                R = FarVegRng.FromSeed(seed);
            }

            public float Value()
            {
                N++;
                return Unity ? Random.value : R.value;
            }

            public float Range(float a, float b)
            {
                N++;
                return Unity ? Random.Range(a, b) : R.Range(a, b);
            }

            public int Range(int a, int b)
            {
                // Equal bounds count no draw.
                if (a != b) N++;
                return Unity ? Random.Range(a, b) : R.Range(a, b);
            }

            public Vector2 InsideUnitCircle()
            {
                // Counted as two draws.
                N += 2;
                return Unity ? Random.insideUnitCircle : R.insideUnitCircle;
            }

            /// <summary>
            /// Advances the stream by n words; zero or less does nothing. On the Unity path the
            /// global state is read, stepped with the generator the self-test checks, and written
            /// back.
            /// </summary>
            public void Skip(int n)
            {
                if (n <= 0) return;
                N += n;
                if (!Unity)
                {
                    for (int i = 0; i < n; i++) R.NextU32();
                    return;
                }
                int a, b, c, d;
                FarVegRngSelfTest.ReadState(out a, out b, out c, out d);
                FarVegRng f = FarVegRng.FromState(a, b, c, d);
                for (int i = 0; i < n; i++) f.NextU32();
                FarVegRngSelfTest.WriteState(f);
            }
        }

        internal sealed class Diag
        {
            /// <summary>
            /// Extra clear areas as (x, z, radius), tested after the zone's own.
            /// </summary>
            public List<Vector3> Clear;
            public bool Emulate;
            /// <summary>
            /// Draw count at the start of the current attempt, set by ReplayEntry.
            /// </summary>
            public int AttemptN;
            /// <summary>
            /// Check values of the current candidate, attached to the next Note and then cleared.
            /// </summary>
            public string Vals;
            /// <summary>
            /// Real-collider blocker: receives the candidate, entry, output list and this entry's
            /// first output index, and returns a reason or null.
            /// </summary>
            public Func<Vector3, FarVegKinds.Entry, List<FarVegInstance>, int, string> Blocked;
            public Func<Vector3, string> RealAt;
            /// <summary>
            /// When 0 or more, every entry skips this many words plus its FixedWords, in place of
            /// WordsFor.
            /// </summary>
            public int WordsOverride = -1;
            /// <summary>
            /// Entry index whose decisions Note records; -1 records none.
            /// </summary>
            public int TraceEntryIndex = -1;
            public int TraceMax = 40;
            public readonly List<string> Lines = new List<string>();

            /// <summary>
            /// Each line gives attempt, member, draw count, position and outcome, then the values
            /// and the nearest real objects when present.
            /// </summary>
            public void Note(FarVegKinds.Entry e, int a, int m, Vector3 p, string what)
            {
                if (e.Index != TraceEntryIndex || Lines.Count >= TraceMax) return;
                Lines.Add(string.Format("a{0}.m{1}@w{2} ({3:0.00},{4:0.00}) {5}{6}{7}", a, m, AttemptN, p.x, p.z, what,
                    Vals != null ? " [" + Vals + "]" : "", RealAt != null ? " | real: " + RealAt(p) : ""));
                Vals = null;
            }
        }

        private sealed class Census
        {
            public int Calls;
            public int Unresolved;
            public int MaxDraws;
            /// <summary>
            /// Starts at int.MaxValue so the first resolved count becomes the minimum; it stays
            /// there if none resolve.
            /// </summary>
            public int MinDraws = int.MaxValue;
        }

        /// <summary>
        /// Carried by Harmony from InstPrefix to InstPostfix: whether to measure, and the four
        /// state words read before the call.
        /// </summary>
        private struct CensusState
        {
            public bool Measure;
            public int A;
            public int B;
            public int C;
            public int D;
        }
    }
}
