/*
 * Looks up prefabs through ZNetScene.instance, returning null when there is no scene, the name is
 * empty, or the lookup throws; a throwing lookup is warned about once per hash.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake
{
    internal static class SafePrefab
    {
        /// <summary>
        /// Hashes already warned about; name lookups key it by GetStableHashCode, so both overloads
        /// share one set.
        /// </summary>
        private static readonly HashSet<int> s_said = new HashSet<int>();

        internal static GameObject Get(int hash)
        {
            ZNetScene s = ZNetScene.instance;
            // With no scene instance there is nothing to look up, so callers get null.
            if (s == null) return null;
            try { return s.GetPrefab(hash); }
            catch (System.Exception ex)
            {
                if (s_said.Add(hash)) EasyBakeLog.Warn(
                    $"[EBM] looking up prefab {hash} threw inside ZNetScene.GetPrefab ({ex.GetType().Name}: {ex.Message}); a mod that patches GetPrefab (lazy bundle loading) failed on it. EBM leaves that prefab to the game.");
                return null;
            }
        }

        internal static GameObject Get(string name)
        {
            ZNetScene s = ZNetScene.instance;
            if (s == null || string.IsNullOrEmpty(name)) return null;
            try { return s.GetPrefab(name); }
            catch (System.Exception ex)
            {
                if (s_said.Add(name.GetStableHashCode())) EasyBakeLog.Warn(
                    "[EBM] looking up prefab '" + name + "' threw inside ZNetScene.GetPrefab (" + ex.GetType().Name + ": " + ex.Message + "); EBM leaves that prefab to the game.");
                return null;
            }
        }
    }
}
