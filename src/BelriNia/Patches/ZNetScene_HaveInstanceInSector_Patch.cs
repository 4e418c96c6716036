using HarmonyLib;
using BelriNia.EasyBake;

namespace BelriNia.Patches
{
    [HarmonyPatch(typeof(ZNetScene), "HaveInstanceInSector")]
    public static class ZNetScene_HaveInstanceInSector_Patch
    {
        private static bool s_standDownLogged;

        [HarmonyPrefix]
        public static bool Prefix(Vector2s sector, ref bool __result, bool __runOriginal)
        {
            // Another prefix has already skipped the original and set __result, so this one
            // returns false without touching __result and keeps that answer.
            if (!__runOriginal)
            {
                if (!s_standDownLogged)
                {
                    s_standDownLogged = true;
                    EasyBakeLog.Debug("[SectorMirror] Another mod already answers ZNetScene.HaveInstanceInSector; the sector mirror stands down.");
                }
                return false;
            }
            if (!BelriNiaPlugin.SectorMirrorEnabled.Value) return true;
            if (!BelriNiaPlugin.BatchingActive()) return true;
            // When the mirror cannot answer for this sector, the original lookup runs.
            if (SectorInstanceMirror.TryHasInstance(sector, out bool has))
            {
                __result = has;
                return false;
            }
            return true;
        }
    }
}
