using System.Collections.Generic;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia
{
    // Keeps baked zones alive after the player walks out of them: a baked zone seen inside the
    // near area is pinned, and its ZDOs are appended to the near list the destroy pass keeps,
    // until it is farther than ZoneKeepaliveRadius zones or was last near ZoneKeepaliveSeconds
    // ago.
    internal static class ZoneKeepalive
    {
        private static readonly Dictionary<Vector2s, float> s_pinned = new Dictionary<Vector2s, float>();
        private static readonly List<Vector2s> s_drop = new List<Vector2s>();
        private static readonly List<ZDO> s_scratch = new List<ZDO>();
        // Near and distant reach 0: the zone itself.
        private static readonly SimulationDistance s_oneZone = new SimulationDistance(0, 0, true);
        private static int s_refreshed, s_pruned;
        private static float s_nextLog;

        private static int Ring(Vector2s a, Vector2s b) { return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y)); }

        internal static void Update(Vector2s refZone, int nearDistance)
        {
            float now = Time.unscaledTime;
            ZoneTracker.ForEachBakedZone((Vector2s coord, MeshBaker.BakeResult bake, bool stale) =>
            {
                if (Ring(coord, refZone) > nearDistance) return;
                if (!s_pinned.ContainsKey(coord)) s_refreshed++;
                s_pinned[coord] = now;
            });
            int radius = BelriNiaPlugin.ZoneKeepaliveRadius.Value;
            float keep = BelriNiaPlugin.ZoneKeepaliveSeconds.Value;
            s_drop.Clear();
            foreach (KeyValuePair<Vector2s, float> e in s_pinned)
                if (Ring(e.Key, refZone) > radius || now - e.Value > keep) s_drop.Add(e.Key);
            foreach (Vector2s z in s_drop) s_pinned.Remove(z);
            s_pruned += s_drop.Count;
            if (BelriNiaPlugin.ZoneKeepaliveVerbose.Value && now >= s_nextLog)
            {
                s_nextLog = now + 30f;
                EasyBakeLog.Debug($"[Keepalive] {s_pinned.Count} zone(s) pinned; last 30 s: {s_refreshed} pinned, {s_pruned} released");
                s_refreshed = s_pruned = 0;
            }
        }

        // Adds the pinned zones' ZDOs outside the near area (nearR < 0: every pinned zone) to the
        // list the destroy pass keeps.
        internal static void AppendKeepaliveZDOs(List<ZDO> currentNearObjects, Vector2s zone, int nearR)
        {
            if (currentNearObjects == null || ZDOMan.instance == null || s_pinned.Count == 0) return;
            foreach (Vector2s z in s_pinned.Keys)
            {
                if (nearR >= 0 && Ring(z, zone) <= nearR) continue;
                s_scratch.Clear();
                ZDOMan.instance.FindSectorObjects(z, s_oneZone, s_scratch);
                currentNearObjects.AddRange(s_scratch);
            }
            s_scratch.Clear();
        }
    }
}
