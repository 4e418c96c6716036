using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect
{
    // Every LightLod is reported to the indirect path when it wakes and when it is destroyed.
    [HarmonyPatch(typeof(LightLod), "Awake")]
    internal static class LightLod_Awake_LightsSwept
    {
        /// <summary>
        /// A postfix reports the LightLod only after its own Awake has finished.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(LightLod __instance)
        {
            EbmIndirect.LightLodAwake(__instance);
        }
    }

    [HarmonyPatch(typeof(LightLod), "OnDestroy")]
    internal static class LightLod_OnDestroy_LightsSwept
    {
        /// <summary>
        /// A prefix reports it before its OnDestroy runs, while the component is still intact.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(LightLod __instance)
        {
            EbmIndirect.LightLodGone(__instance);
        }
    }
}
