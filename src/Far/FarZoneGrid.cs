using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Which zones are loaded, read once a frame into a small grid around the reference zone, so the
    /// far layers' many per-zone questions cost an array read. Same answers as asking zone by zone;
    /// a zone outside the grid is asked directly.
    /// </summary>
    internal static class FarZoneGrid
    {
        private const int Half = 16;
        private const int Side = Half * 2 + 1;
        private static readonly bool[] s_loaded = new bool[Side * Side];
        private static int s_frame = -1;
        private static Vector2s s_centre;

        internal static bool On => BelriNiaPlugin.FarZoneGrid != null && BelriNiaPlugin.FarZoneGrid.Value;

        internal static bool Loaded(Vector2s z)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            if (s_frame != Time.frameCount) Fill(zs);
            int x = z.x - s_centre.x + Half, y = z.y - s_centre.y + Half;
            if (x < 0 || y < 0 || x >= Side || y >= Side) return zs.IsZoneLoaded(z);
            return s_loaded[y * Side + x];
        }

        private static void Fill(ZoneSystem zs)
        {
            s_frame = Time.frameCount;
            s_centre = ZNet.instance != null ? ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()) : new Vector2s(0, 0);
            for (int y = 0; y < Side; y++)
                for (int x = 0; x < Side; x++)
                    s_loaded[y * Side + x] = zs.IsZoneLoaded(new Vector2s(s_centre.x + x - Half, s_centre.y + y - Half));
        }
    }
}
