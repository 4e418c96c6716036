/*
 * Sums bake results reported through Note into running counters. Update, called repeatedly, writes
 * one summary line once 3 s of unscaled time pass after the last Note, then clears the counters.
 */
using BelriNia.EasyBake;
using UnityEngine;

namespace BelriNia
{
    // The debounced ZONES BAKED line: bakes that land close together are summed, and one line is written once
    // no zone has baked for 3 s.
    internal static class BakeSummary
    {
        private static int s_zones, s_cached, s_pieces, s_groups, s_batches, s_instanced;
        private static double s_ms;
        /// <summary>
        /// A value of -1 means nothing is pending; Note sets it, and Update's write resets it.
        /// </summary>
        private static float s_last = -1f;

        internal static void Note(Vector2s zone, MeshBaker.BakeResult bake, bool fromCache)
        {
            s_zones++;
            if (fromCache) s_cached++;
            s_pieces += bake.Pieces;
            s_groups += bake.InstanceGroups.Count;
            s_batches += bake.Batches.Count;
            foreach (ZoneInstanceGroup g in bake.InstanceGroups) s_instanced += g.Count;
            s_ms += bake.Ms;
            // Each Note restarts the wait. With notes at 10.0 s and 11.5 s, the line comes at 14.5
            // s and covers both.
            s_last = Time.unscaledTime;
        }

        internal static void Update()
        {
            // Unscaled time keeps the wait running when the game's time scale is changed or zero.
            if (s_last < 0f || Time.unscaledTime - s_last < 3f) return;
            s_last = -1f;
            // The skipped counts come from ZoneTracker's totals, which this reset does not clear.
            int skipped = ZoneTracker.SkippedTotal(out int skippedZones);
            EasyBakeLog.Info($"[Bake] ZONES BAKED: {s_zones} zone(s){(s_cached > 0 ? $" ({s_cached} from the disk cache)" : "")}, {s_pieces} piece(s): {s_instanced} instanced in {s_groups} group(s), {s_batches} merged batch(es); "
                + $"{s_ms:0} ms from start to landing; {skipped} piece(s) skipped in {skippedZones} zone(s)");
            s_zones = s_cached = s_pieces = s_groups = s_batches = s_instanced = 0;
            s_ms = 0;
        }
    }
}
