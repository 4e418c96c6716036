using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Trees, shrubs, bushes and rocks: what kind a prefab is (judged once per prefab per scene), which kinds
    // may be skipped like baked pieces (SkipVegetation), and how much of the live population the instancing
    // path could draw.
    internal static class VegetationInstancing
    {
        internal enum Kind { None, Tree, Shrub, Bush, Rock }

        private static readonly Dictionary<int, Kind> s_kinds = new Dictionary<int, Kind>();

        internal static void ClearPrefabCache() => s_kinds.Clear();

        internal static Kind KindOf(GameObject go)
        {
            if (go == null) return Kind.None;
            int key = Utils.GetPrefabName(go).GetStableHashCode();
            if (s_kinds.TryGetValue(key, out Kind k)) return k;
            string n = go.name.ToLowerInvariant();
            if (go.GetComponent<Piece>() != null || go.GetComponent<WearNTear>() != null) k = Kind.None;
            else if (go.GetComponent<TreeBase>() != null) k = Kind.Tree;
            else if (go.GetComponent<MineRock>() != null || go.GetComponent<MineRock5>() != null) k = Kind.Rock;
            else if (go.GetComponent<Destructible>() != null && n.Contains("shrub")) k = Kind.Shrub;
            else if (go.GetComponent<Destructible>() != null && n.Contains("bush")) k = Kind.Bush;
            s_kinds[key] = k;
            return k;
        }

        /// <summary>Trees, shrubs and bushes have no periodic tick, so their creation may be skipped; rocks keep
        /// their own hit areas and are always created.</summary>
        internal static bool IsSkipCandidate(Kind kind) => kind == Kind.Tree || kind == Kind.Shrub || kind == Kind.Bush;

        /// <summary>Per prefab of the live vegetation: how many, and whether the instancing path could draw it.</summary>
        internal static string Audit()
        {
            var count = new Dictionary<int, (string name, Kind kind, int n)>();
            Dictionary<ZDO, ZNetView> scene = ZoneTracker.SceneInstances();
            if (scene != null)
                foreach (var kv in scene)
                {
                    if (kv.Value == null) continue;
                    Kind k = KindOf(kv.Value.gameObject);
                    if (k == Kind.None) continue;
                    int hash = kv.Key.GetPrefab();
                    count.TryGetValue(hash, out var c);
                    count[hash] = (Utils.GetPrefabName(kv.Value.gameObject), k, c.n + 1);
                }
            int total = 0, drawable = 0;
            var rows = new StringBuilder();
            foreach (var kv in count.OrderByDescending(c => c.Value.n))
            {
                var key = new InstanceKey(kv.Key, WearLook.New);
                bool can = InstanceDefinitionCache.TryGet(key, out _);
                total += kv.Value.n;
                if (can) drawable += kv.Value.n;
                rows.Append('\n').Append("  ").Append(kv.Value.name).Append(" (").Append(kv.Value.kind).Append(") ").Append(kv.Value.n)
                    .Append(can ? ": instanceable" : ": not instanceable, " + InstanceDefinitionCache.WhyNot(key));
            }
            return $"[Vegetation] {total} live tree/shrub/bush/rock object(s) over {count.Count} prefab(s); the instancing path could draw {drawable} ({(total > 0 ? drawable * 100 / total : 0)}%); skipping {(SkipEligibility.VegetationSkipAllowed ? "on" : "off")}" + rows;
        }
    }
}
