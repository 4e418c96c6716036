using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake;

/// <summary>
/// Appends the cached distant prefab ZDOs to the distant list ZDOMan.FindSectorObjects fills,
/// skipping released ones and those already present.
/// </summary>
[HarmonyPatch]
internal static class EbmDistantPrefabs_Inject
{
    static System.Reflection.MethodBase TargetMethod()
        => AccessTools.Method(typeof(ZDOMan), "FindSectorObjects",
            new[] { typeof(Vector2s), typeof(SimulationDistance), typeof(List<ZDO>), typeof(List<ZDO>) });

    [HarmonyPostfix]
    static void Postfix(List<ZDO> distantSectorObjects)
    {
        // With injection off or no distant list, the vanilla result is left exactly as filled.
        if (!EbmDistantPrefabs.Injecting || distantSectorObjects == null) return;
        if (EbmDistantPrefabs.Cached.Count == 0) return;
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;

        // Dedupe is a shared set, so no set is allocated per call. It is cleared before and after
        // use, so it never holds ZDO references between calls.
        var present = EbmDistantPrefabs.Dedupe;
        present.Clear();
        foreach (ZDO zdo in distantSectorObjects) if (zdo != null) present.Add(zdo);

        foreach (ZDO cached in EbmDistantPrefabs.Cached)
        {
            if (cached == null || !cached.IsValid()) continue;
            if (man.GetZDO(cached.m_uid) != cached) continue;  // released or freed
            if (!present.Add(cached)) continue;                // already there
            distantSectorObjects.Add(cached);
        }
        present.Clear();
    }
}
