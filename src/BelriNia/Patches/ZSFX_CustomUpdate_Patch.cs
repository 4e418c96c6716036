using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia.Patches
{
    // Skips the ZSFX update for sounds farther from the local player than the configured range,
    // scaled by the performance profile's distance factor.
    [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.CustomUpdate))]
    public static class ZSFX_CustomUpdate_Patch
    {
        private static readonly AccessTools.FieldRef<ZSFX, float> DelayRef =
            AccessTools.FieldRefAccess<ZSFX, float>("m_delay");

        [HarmonyPrefix]
        public static bool Prefix(ZSFX __instance)
        {
            if (!BelriNiaPlugin.ZSFXLodEnabled.Value) return true;

            // Instances still waiting out their delay keep running the original path.
            if (DelayRef(__instance) >= 0f) return true;

            Player listener = Player.m_localPlayer;
            if (listener == null) return true;

            // Example: range 50 with factor 0.8 gives 40, which is compared squared as 1600 to
            // avoid a square root.
            float range = BelriNiaPlugin.ZSFXLodDistance.Value * PerformanceProfile.Distance;
            float rangeSq = range * range;
            Vector3 l = listener.transform.position;
            Vector3 o = __instance.transform.position;
            float dx = l.x - o.x, dy = l.y - o.y, dz = l.z - o.z;
            // An out-of-range sound skips this update entirely and is checked again on its next
            // call.
            if (dx * dx + dy * dy + dz * dz > rangeSq) return false;

            // In range: the original update runs.
            return true;
        }
    }
}
