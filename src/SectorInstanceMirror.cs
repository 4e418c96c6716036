using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia
{
    // A per-sector mirror of ZNetScene.m_instances: the live instances' ZDOs by sector, and how
    // many of them are near (non-distant) ones, so HaveInstanceInSector is one lookup and the
    // destroy slicer visits only the sectors it needs. Creations and ZDO destroys keep it current;
    // instances that move sector after they were made (creatures, ships) are corrected by a full
    // rebuild every SectorMirrorRebuildSeconds, walked 8,000 a frame into staging tables when
    // SectorMirrorSlicedRebuild is on.
    internal static class SectorInstanceMirror
    {
        private const int SliceSize = 8000;
        private static Dictionary<Vector2s, HashSet<ZDO>> s_bySector = new Dictionary<Vector2s, HashSet<ZDO>>();
        private static Dictionary<ZDO, Vector2s> s_sectorOf = new Dictionary<ZDO, Vector2s>();
        private static Dictionary<Vector2s, int> s_near = new Dictionary<Vector2s, int>();
        // The sliced rebuild's staging tables and the snapshot it walks.
        private static Dictionary<Vector2s, HashSet<ZDO>> s_stBySector;
        private static Dictionary<ZDO, Vector2s> s_stSectorOf;
        private static Dictionary<Vector2s, int> s_stNear;
        private static List<ZDO> s_walk;
        private static int s_walkAt;
        private static ZNetScene s_scene;
        private static float s_nextRebuild;
        private static bool s_fullScanRequest;
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> InstancesRef =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        internal static bool HasData { get; private set; }

        /// <summary>True while the mirror may miss instances: a full walk should stand in for it.</summary>
        internal static bool FullScanPending { get { return s_fullScanRequest; } }

        internal static IEnumerable<Vector2s> Sectors { get { return s_bySector.Keys; } }

        // One full walk is asked for after each rebuild, to catch what the mirror could not see.
        internal static bool ConsumeFullScanRequest()
        {
            bool r = s_fullScanRequest;
            s_fullScanRequest = false;
            return r;
        }

        internal static bool TryHasInstance(Vector2s sector, out bool has)
        {
            int n;
            has = HasData && s_near.TryGetValue(sector, out n) && n > 0;
            return HasData;
        }

        internal static bool TryGetSectorZdos(Vector2s sector, out HashSet<ZDO> zdos)
        {
            zdos = null;
            return HasData && s_bySector.TryGetValue(sector, out zdos);
        }

        internal static void MaybeRebuild(ZNetScene scene)
        {
            if (scene != s_scene) { Clear(); s_scene = scene; }
            Dictionary<ZDO, ZNetView> instances = InstancesRef(scene);
            if (instances == null) return;
            float now = Time.unscaledTime;
            float every = BelriNiaPlugin.SectorMirrorRebuildSeconds.Value;
            if (s_walk == null && (!HasData || (every > 0f && now >= s_nextRebuild)))
            {
                s_nextRebuild = now + every;
                s_walk = new List<ZDO>(instances.Keys);
                s_walkAt = 0;
                s_stBySector = new Dictionary<Vector2s, HashSet<ZDO>>();
                s_stSectorOf = new Dictionary<ZDO, Vector2s>();
                s_stNear = new Dictionary<Vector2s, int>();
            }
            if (s_walk == null) return;
            // The first build is never sliced: nothing answers until it is done.
            bool sliced = HasData && BelriNiaPlugin.SectorMirrorSlicedRebuild != null && BelriNiaPlugin.SectorMirrorSlicedRebuild.Value;
            int end = sliced ? Mathf.Min(s_walk.Count, s_walkAt + SliceSize) : s_walk.Count;
            for (; s_walkAt < end; s_walkAt++)
            {
                ZDO zdo = s_walk[s_walkAt];
                // Gone since the snapshot: it stays out.
                if (zdo != null && instances.ContainsKey(zdo)) Add(s_stBySector, s_stSectorOf, s_stNear, zdo);
            }
            if (s_walkAt < s_walk.Count) return;
            s_bySector = s_stBySector; s_sectorOf = s_stSectorOf; s_near = s_stNear;
            s_walk = null; s_stBySector = null; s_stSectorOf = null; s_stNear = null;
            HasData = true;
            s_fullScanRequest = true;
            if (BelriNiaPlugin.SectorMirrorVerbose.Value)
                EasyBakeLog.Debug($"[SectorMirror] rebuilt: {s_sectorOf.Count} ZDO(s) in {s_bySector.Count} sector(s)");
        }

        private static void Add(Dictionary<Vector2s, HashSet<ZDO>> bySector, Dictionary<ZDO, Vector2s> sectorOf,
            Dictionary<Vector2s, int> near, ZDO zdo)
        {
            if (sectorOf.ContainsKey(zdo)) return;
            Vector2s s = zdo.GetSector();
            sectorOf[zdo] = s;
            HashSet<ZDO> set;
            if (!bySector.TryGetValue(s, out set)) bySector[s] = set = new HashSet<ZDO>();
            set.Add(zdo);
            int n;
            if (!zdo.Distant) { near.TryGetValue(s, out n); near[s] = n + 1; }
        }

        private static void Remove(Dictionary<Vector2s, HashSet<ZDO>> bySector, Dictionary<ZDO, Vector2s> sectorOf,
            Dictionary<Vector2s, int> near, ZDO zdo)
        {
            Vector2s s;
            if (sectorOf == null || !sectorOf.TryGetValue(zdo, out s)) return;
            sectorOf.Remove(zdo);
            HashSet<ZDO> set;
            if (bySector.TryGetValue(s, out set) && set.Remove(zdo) && set.Count == 0) bySector.Remove(s);
            int n;
            if (!zdo.Distant && near.TryGetValue(s, out n)) { if (n <= 1) near.Remove(s); else near[s] = n - 1; }
        }

        internal static void OnInstanceCreated(ZDO zdo)
        {
            if (zdo == null) return;
            if (HasData) Add(s_bySector, s_sectorOf, s_near, zdo);
            if (s_stSectorOf != null) Add(s_stBySector, s_stSectorOf, s_stNear, zdo);
        }

        internal static void OnInstanceRemoved(ZDO zdo)
        {
            if (zdo == null) return;
            Remove(s_bySector, s_sectorOf, s_near, zdo);
            Remove(s_stBySector, s_stSectorOf, s_stNear, zdo);
        }

        // About 48 bytes a ZDO across the two tables and its set entry.
        internal static long HeapBytes(out int zdos)
        {
            zdos = s_sectorOf.Count;
            return zdos * 48L + s_bySector.Count * 64L;
        }

        private static void Clear()
        {
            s_bySector = new Dictionary<Vector2s, HashSet<ZDO>>();
            s_sectorOf = new Dictionary<ZDO, Vector2s>();
            s_near = new Dictionary<Vector2s, int>();
            s_walk = null; s_stBySector = null; s_stSectorOf = null; s_stNear = null;
            HasData = false;
            s_fullScanRequest = false;
        }

        // Keeps the mirror current between rebuilds.
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        internal static class CreatePatch
        {
            [HarmonyPostfix]
            private static void Postfix(GameObject __result)
            {
                if (__result == null) return;
                ZNetView view = __result.GetComponent<ZNetView>();
                if (view != null) OnInstanceCreated(view.GetZDO());
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
        internal static class DestroyedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ZDO zdo) { OnInstanceRemoved(zdo); }
        }
    }
}
