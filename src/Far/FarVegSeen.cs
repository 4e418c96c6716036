using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>Zone arithmetic and the "is every object of this zone really created" count the far
    /// trees' hand-off waits on.</summary>
    internal static class FarVegSeen
    {
        private static readonly SimulationDistance s_oneSector = new SimulationDistance(0, 0, false);

        /// <summary>Zone index of a world coordinate (64 m zones centred on multiples of 64).</summary>
        internal static int ZoneOf(float v) { return Mathf.FloorToInt((v + 32f) / 64f); }

        /// <summary>The replay's key of a zone (FarVegReplay.Key).</summary>
        internal static long ZoneKey(int zx, int zz) { return FarVegReplay.Key(zx, zz); }

        /// <summary>
        /// Fills buf with the zone's objects and returns how many of them (only Distant ones when
        /// distantOnly) have no live instance yet. fall counts those that stand uncreated because EBM
        /// draws them from its bake; leftN those another mod holds back (none known here).
        /// </summary>
        internal static int CountUncreated(ZDOMan zdm, ZNetScene scene, Vector2s z, bool distantOnly, List<ZDO> buf, out int fall, out int leftN)
        {
            buf.Clear();
            fall = 0; leftN = 0;
            zdm.FindSectorObjects(z, s_oneSector, buf, null);
            int n = 0;
            foreach (ZDO zdo in buf)
            {
                if (zdo == null || distantOnly && !zdo.Distant) continue;
                int ph = zdo.GetPrefab();
                if (scene.GetPrefab(ph) == null || scene.FindInstance(zdo) != null) continue;
                if (Skipped(zdo)) { fall++; continue; }
                n++;
            }
            return n;
        }

        /// <summary>An object whose prefab exists, that has no live instance and that EBM does not draw itself.</summary>
        internal static bool IsUncreated(ZDO zdo, int prefabHash, ZNetScene scene)
        {
            return scene != null && scene.GetPrefab(prefabHash) != null && scene.FindInstance(zdo) == null && !Skipped(zdo);
        }

        // A piece EBM skips counts as drawn (FarHandoffCountsSkipped, on by default).
        private static bool Skipped(ZDO zdo)
        {
            return (BelriNiaPlugin.FarHandoffCountsSkipped == null || BelriNiaPlugin.FarHandoffCountsSkipped.Value) && ZoneTracker.IsSkipped(zdo);
        }
    }
}
