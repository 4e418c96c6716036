using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Tells roof pieces apart by their prefab name ("wood_roof", "darkwood_roof_top", ...); the
    // answer is kept per prefab.
    internal static class EbmRoofs
    {
        private static readonly Dictionary<int, bool> s_known = new Dictionary<int, bool>();

        internal static bool IsRoofPrefab(int prefabHash)
        {
            bool roof;
            if (s_known.TryGetValue(prefabHash, out roof)) return roof;
            GameObject prefab = SafePrefab.Get(prefabHash);
            roof = prefab != null && prefab.GetComponent<Piece>() != null
                && prefab.name.IndexOf("roof", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // A prefab not registered yet is asked again later.
            if (prefab != null) s_known[prefabHash] = roof;
            return roof;
        }
    }
}
