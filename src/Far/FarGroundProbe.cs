using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Counts only, changes nothing (FarGroundProbe key): every 30 s measures how much far ground lies
    /// under zones whose own terrain is loaded and drawn, i.e. could be proven hidden by the near
    /// terrain, and says why none of it is skipped.
    /// </summary>
    internal static class FarGroundProbe
    {
        private const int Radius = 8;
        private static float s_next;
        private static int s_samples, s_loaded, s_under;

        internal static void Late()
        {
            if (BelriNiaPlugin.FarGroundProbe == null || !BelriNiaPlugin.FarGroundProbe.Value) return;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || ZNet.instance == null) return;
            Vector2s pz = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            for (int y = -Radius; y <= Radius; y++)
                for (int x = -Radius; x <= Radius; x++)
                {
                    Vector2s z = new Vector2s(pz.x + x, pz.y + y);
                    Vector3 c = ZoneSystem.GetZonePos(z);
                    s_samples++;
                    if (!zs.IsZoneLoaded(z)) continue;
                    s_loaded++;
                    if (FarTerrainTiles.CoversPoint(c.x, c.z)) s_under++;
                }
            if (Time.unscaledTime < s_next) return;
            s_next = Time.unscaledTime + 30f;
            EasyBakeLog.Info(string.Format("[FarGround] probe, last 30 s: {0} zone sample(s), {1} loaded, {2} of them under a shown far tile (provably hidden by the near terrain); skipped: 0 ({3})",
                s_samples, s_loaded, s_under, !FarTerrainTiles.Wanted ? "far terrain is off" : s_under == 0 ? "no far tile reaches into the loaded area" : "far tiles are drawn whole, there is no per-zone hide"));
            s_samples = s_loaded = s_under = 0;
        }
    }
}
