using System.Collections.Generic;
using System.Diagnostics;
using BelriNia.EasyBake.Far;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia
{
    /// <summary>
    /// Far trees: once the world generator's ground sources are in, registers the tree kinds with the
    /// impostor engine and replays the game's vegetation placement zone by zone around the player out
    /// to the impostor distance, handing each zone's trees to the engine as one cell (zones that
    /// leave the ring are cleared). Keeps each zone's replayed count for the hand-off.
    /// </summary>
    internal static class FarVegRunner
    {
        private const string Owner = "EBM-FarVeg";
        private const float BudgetMs = 1f;

        private static bool s_bound, s_saidWait;
        private static float s_nextTry;
        private static int[] s_engineKind = new int[0];
        private static readonly Dictionary<long, int> s_counts = new Dictionary<long, int>();
        private static readonly HashSet<long> s_sent = new HashSet<long>();
        private static readonly List<FarVegInstance> s_list = new List<FarVegInstance>();
        private static readonly List<long> s_drop = new List<long>();
        private static ImpostorInstance[] s_buf = new ImpostorInstance[256];

        /// <summary>Placement is running (kinds registered, replay ready).</summary>
        internal static bool Started { get; private set; }

        /// <summary>Trees handed to the impostor engine and still in its cells.</summary>
        internal static long LiveInstances { get; private set; }

        internal static void Initialize(ConfigFile config)
        {
            if (s_bound || config == null) return;
            s_bound = true;
            // The vanilla path's ground sources come from the world generator (a sector is its
            // biome, without alt biomes); a mod that owns its own installs them before this.
            if (FarVegReplay.SrcBiome == null) FarVegReplay.SrcBiome = (x, z) => WorldGenerator.instance.GetBiome(x, z);
            if (FarVegReplay.SrcBiomeHeight == null) FarVegReplay.SrcBiomeHeight = (Heightmap.Biome b, float x, float z, out Color mask) => WorldGenerator.instance.GetBiomeHeight(b, x, z, out mask);
            if (FarVegReplay.SrcSector == null) FarVegReplay.SrcSector = (x, z) => new BiomeSector { Biome = WorldGenerator.instance.GetBiome(x, z) };
            if (FarVegReplay.SrcForest == null) FarVegReplay.SrcForest = (x, z) => WorldGenerator.GetForestFactor(new Vector3(x, 0f, z));
            EbmFarWorldEvents.WorldClosed += Reset;
            FarRunner.Register("FarVeg", Update, null, false);
        }

        /// <summary>The replayed tree count of a zone (FarVegReplay.Key), once the zone was placed.</summary>
        internal static bool TryReplayCount(long zoneKey, out int total) => s_counts.TryGetValue(zoneKey, out total);

        private static void Reset()
        {
            foreach (long k in s_sent) ImpostorEngine.ClearCell(Owner, k);
            s_sent.Clear(); s_counts.Clear();
            Started = false; s_saidWait = false;
            LiveInstances = 0;
        }

        private static void Update()
        {
            if (!ImpostorEngine.Enabled || ZNet.instance == null) return;
            if (!Started && !Start()) return;
            long deadline = Stopwatch.GetTimestamp() + (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
            Vector2s pz = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            int r = Mathf.CeilToInt(ImpostorEngine.Distance / 64f);
            // Zones out of the ring leave the engine.
            s_drop.Clear();
            foreach (long k in s_sent)
                if (System.Math.Abs((int)(k >> 32) - pz.x) > r || System.Math.Abs((int)k - pz.y) > r) s_drop.Add(k);
            foreach (long k in s_drop) { ImpostorEngine.ClearCell(Owner, k); s_sent.Remove(k); LiveInstances -= s_counts[k]; }
            // Nearest rings first, one zone at a time inside the budget.
            for (int ring = 0; ring <= r && Stopwatch.GetTimestamp() < deadline; ring++)
                for (int dz = -ring; dz <= ring && Stopwatch.GetTimestamp() < deadline; dz++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dz)) != ring) continue;
                        long key = FarVegReplay.Key(pz.x + dx, pz.y + dz);
                        if (s_sent.Contains(key)) continue;
                        Send(new Vector2s(pz.x + dx, pz.y + dz), key);
                        if (Stopwatch.GetTimestamp() >= deadline) break;
                    }
        }

        private static bool Start()
        {
            if (Time.unscaledTime < s_nextTry) return false;
            s_nextTry = Time.unscaledTime + 5f;
            if (!FarVegKinds.Build() || !FarVegReplay.Init())
            {
                if (!s_saidWait) { s_saidWait = true; EasyBakeLog.Info("[FarVeg] far trees wait: no tree kinds or ground sources yet (see the replay line above)"); }
                return false;
            }
            s_engineKind = new int[FarVegKinds.Count];
            for (int k = 0; k < s_engineKind.Length; k++)
                s_engineKind[k] = ImpostorEngine.RegisterKind(Owner, FarVegKinds.Prefab(k), new KindOptions { ReachScale = 1f, Distant = FarVegKinds.Distant(k), MidLodSource = MidLodSource.AuthoredFarLod });
            Started = true;
            EasyBakeLog.Info("[FarVeg] far trees placing: " + FarVegKinds.Count + " kind(s), out to " + ImpostorEngine.Distance.ToString("0") + " m");
            return true;
        }

        private static void Send(Vector2s zone, long key)
        {
            s_list.Clear();
            FarVegReplay.PlaceZone(zone, s_list);
            if (s_buf.Length < s_list.Count) s_buf = new ImpostorInstance[Mathf.NextPowerOfTwo(s_list.Count)];
            int n = 0;
            Bounds b = new Bounds(ZoneSystem.GetZonePos(zone), new Vector3(64f, 0f, 64f));
            foreach (FarVegInstance v in s_list)
            {
                int kind = v.Kind >= 0 && v.Kind < s_engineKind.Length ? s_engineKind[v.Kind] : -1;
                if (kind < 0) continue;
                s_buf[n++] = new ImpostorInstance(v.Pos, v.Scale, v.Yaw, kind, v.TiltX, v.TiltZ);
                b.Encapsulate(v.Pos + Vector3.up * FarVegKinds.Height(v.Kind) * v.Scale);
                b.Encapsulate(v.Pos);
            }
            s_counts[key] = n;
            s_sent.Add(key);
            LiveInstances += n;
            if (n > 0) ImpostorEngine.SetCell(Owner, key, b, s_buf, n);
        }
    }
}
