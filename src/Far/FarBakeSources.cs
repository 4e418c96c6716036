using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// EBM's end of FAP's bake-source seam: the baked-blueprint buildings (the
    /// VA_BakeParent units) joining EBM's own far set.
    ///
    /// FAP owns the baked meshes and their materials; EBM only asks for them
    /// through the two registered callbacks. This file gives a baked unit a
    /// stable id (from its cache name), and reads its parts when asked.
    /// </summary>
    internal static class FarBakeSources
    {
        internal const string BakeParentPrefab = "VA_BakeParent"; // FAP's seam constant
        /// <summary>
        /// The stable hash is the same on every run, unlike string.GetHashCode.
        /// </summary>
        internal static readonly int BakeParentHash = StringExtensionMethods.GetStableHashCode(BakeParentPrefab);
        internal static readonly int CacheNameKey = StringExtensionMethods.GetStableHashCode("va_bp_cache_name");

        private static Func<string, Mesh[]> s_meshes;
        private static Func<string, Material[][]> s_materials;
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        /// <summary>
        /// Ordinal: cache names match exactly, case included.
        /// </summary>
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>(StringComparer.Ordinal);
        // sources whose baked meshes were not ready when last asked
        private static readonly HashSet<int> s_waiting = new HashSet<int>();
        private static bool s_said;

        private const string IdPrefix = "VA_BakeParent|";

        internal static int Registered { get { return s_names.Count; } }

        /// <summary>Units whose meshes FAP has not delivered yet.</summary>
        internal static int Waiting { get { return s_waiting.Count; } }

        /// <summary>Both FAP callbacks are registered.</summary>
        internal static bool Available
        {
            get { return s_meshes != null && s_materials != null; }
        }

        /// <summary>
        /// Runs on the first use of the class, so the world-close hook is added once.
        /// </summary>
        static FarBakeSources()
        {
            EbmFarWorldEvents.WorldClosed += Clear;
        }

        /// <summary>Set through EbmApi.RegisterFarBakeSource.</summary>
        internal static void Register(Func<string, Mesh[]> meshes, Func<string, Material[][]> materials)
        {
            // Each call replaces both callbacks. Null for either makes Available false.
            s_meshes = meshes;
            s_materials = materials;
            if (Available && !s_said)
            {
                s_said = true;
                EasyBakeLog.Info("[FarBuildings] baked blueprints (VA_BakeParent) are drawn far from FAP's bake meshes (EbmApi.RegisterFarBakeSource)");
            }
        }

        /// <summary>
        /// The id of a baked unit, from the cache name its ZDO carries. 0 = not a
        /// baked unit. Computed once per name and cached.
        /// </summary>
        internal static int IdFor(ZDO zdo)
        {
            // No ids are handed out until both callbacks are registered.
            if (!Available || zdo == null) return 0;
            string name = zdo.GetString(CacheNameKey, "");
            if (string.IsNullOrEmpty(name)) return 0;
            int id;
            if (!s_ids.TryGetValue(name, out id))
            {
                id = StringExtensionMethods.GetStableHashCode(IdPrefix + name);
                // A hash of 0 is moved to 1, because 0 means "not a baked unit".
                if (id == 0) id = 1; // 0 = not a baked unit
                s_ids[name] = id;
                s_names[id] = name;
            }
            return id;
        }

        internal static bool IsBake(int id)
        {
            return s_names.ContainsKey(id);
        }

        internal static bool TryGetName(int id, out string name)
        {
            return s_names.TryGetValue(id, out name);
        }

        /// <summary>
        /// The parts of a registered source, or false meaning "not yet": FAP
        /// returned no meshes, or materials that do not match them; the source
        /// is then counted as waiting.
        /// </summary>
        internal static bool TryGetParts(int id, out Mesh[] meshes, out Material[][] materials)
        {
            meshes = null;
            materials = null;
            string name;
            if (!Available || !s_names.TryGetValue(id, out name)) return false;
            // Both callbacks share one try, so a throw from either counts as "not yet".
            try { meshes = s_meshes(name); materials = s_materials(name); }
            catch (Exception e)
            {
                EasyBakeLog.Debug("[FarBuildings] bake source '" + name + "' threw in FAP: " + e.Message);
                meshes = null; materials = null;
            }
            // Materials need exactly one array per mesh. Example: 3 meshes with 2 material arrays
            // counts as waiting.
            if (meshes == null || materials == null || meshes.Length == 0 || materials.Length != meshes.Length)
            {
                s_waiting.Add(id);
                meshes = null; materials = null;
                return false;
            }
            s_waiting.Remove(id);
            return true;
        }

        internal static void Ready(string name)
        {
            int id;
            // A name never seen by IdFor is ignored.
            if (string.IsNullOrEmpty(name) || !s_ids.TryGetValue(name, out id)) return;
            s_waiting.Remove(id);
            var handler = BakeReady;
            if (handler != null)
            {
                // A throwing handler is logged at Debug and not rethrown.
                try { handler(id); }
                catch (Exception e)
                { EasyBakeLog.Debug("[FarBuildings] bake-ready handler threw for '" + name + "': " + e.Message); }
            }
        }

        internal static event Action<int> BakeReady;

        internal static void Clear()
        {
            // Ids come back the same next world, because they are stable hashes of the same names.
            s_names.Clear();
            s_ids.Clear();
            s_waiting.Clear();
        }
    }
}
