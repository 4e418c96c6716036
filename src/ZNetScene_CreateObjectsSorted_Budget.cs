using System.Collections.Generic;
using HarmonyLib;
using BelriNia.EasyBake;

namespace BelriNia
{
    // Caps how many objects ZNetScene creates in one frame at CreateBudgetPerFrame (scaled by the
    // performance profile), never below vanilla's floor of 10. Above CreateBudgetReleaseAbove
    // candidates the cap stands down and vanilla's catch-up budget of Max(candidates / 100, 10)
    // runs again, since a backlog that large costs more in re-sorting than in creating.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjectsSorted))]
    public static class ZNetScene_CreateObjectsSorted_Budget
    {
        private const int VanillaFloor = 10;
        private static int s_capped, s_released, s_worstBacklog;

        [HarmonyPrefix]
        public static void Prefix(List<ZDO> currentNearObjects, ref int maxCreatedPerFrame)
        {
            int cap = BelriNiaPlugin.CreateBudgetPerFrame.Value;
            if (cap <= 0 || currentNearObjects == null) return;
            int candidates = 0;
            for (int i = 0; i < currentNearObjects.Count; i++) if (!currentNearObjects[i].Created) candidates++;
            if (candidates > s_worstBacklog) s_worstBacklog = candidates;
            int release = BelriNiaPlugin.CreateBudgetReleaseAbove.Value;
            if (release > 0 && candidates > release)
            {
                maxCreatedPerFrame = UnityEngine.Mathf.Max(maxCreatedPerFrame, UnityEngine.Mathf.Max(candidates / 100, VanillaFloor));
                s_released++;
                return;
            }
            int limit = UnityEngine.Mathf.Max(VanillaFloor, (int)(cap * PerformanceProfile.Budget));
            if (maxCreatedPerFrame <= 0 || maxCreatedPerFrame > limit)
            {
                maxCreatedPerFrame = limit;
                s_capped++;
            }
        }

        // The status box's line since the last call; null when the cap did nothing.
        internal static string TakeStatus()
        {
            if (s_capped == 0 && s_released == 0) return null;
            string s = string.Format("create budget capped {0:N0} frame(s), stood down {1:N0} (backlog up to {2:N0})",
                s_capped, s_released, s_worstBacklog);
            s_capped = s_released = s_worstBacklog = 0;
            return s;
        }
    }
}
