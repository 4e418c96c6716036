/*
 * Holds what the season mod pushes in: a biome mask for snow on buildings, a per-prefab snow cap
 * table, and whether its snow layer draws tops. It also relays season visual changes to
 * subscribers. PushCap and SetSnowLayerOwner call into EasyBake so that bake eligibility and piece
 * caps react to each change. s_capRevision lets callers tell when the cap table changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia
{
    /// <summary>
    /// Seam to the season mod: snow-on-buildings biome mask, per-piece snow caps,
    /// the snow layer owner and season visual changes.
    /// </summary>
    internal static class VedrLink
    {
        /// <summary>
        /// Bit mask of Heightmap.Biome flags; 0 selects no biome.
        /// </summary>
        private static int s_mask;
        private static bool s_maskPushed;
        private static bool s_capsPushed;
        private static int s_capRevision;
        private static bool s_layerTops;
        private static Action<int, int> s_visuals;
        private static readonly Dictionary<string, int> s_caps = new Dictionary<string, int>(StringComparer.Ordinal);

        internal static bool Present => s_maskPushed || s_capsPushed;

        internal static int SnowBuildingBiomeMask => s_mask;

        internal static bool IsSnowBuildingBiome(Heightmap.Biome biome)
        {
            // A biome qualifies if any of its flag bits is also set in the mask.
            return s_mask != 0 && (s_mask & (int)biome) != 0;
        }

        internal static void PushBiomeMask(int mask)
        {
            if (!s_maskPushed)
            {
                s_maskPushed = true;
                EasyBakeLog.Info(string.Format("[Snow] snow-on-buildings biome mask pushed by the season mod (0x{0:X})", mask));
            }
            s_mask = mask;
        }

        internal static bool HasCapFor => s_capsPushed;

        internal static int PieceSnowCapRevision => s_capRevision;

        /// <summary>1 when the piece gets a cap, 0 when it gets none, -1 when unknown.</summary>
        internal static int PieceSnowCapFor(string prefab)
        {
            int cap;
            // A prefab with no entry, or a null prefab name, is unknown (-1).
            if (prefab == null || !s_caps.TryGetValue(prefab, out cap)) return -1;
            // Stored 0 gives 0 and stored -1 gives -1; only stored 1 reaches the final return.
            if (cap <= 0) return cap != 0 ? -1 : 0;
            return 1;
        }

        internal static void PushCap(string prefab, int capFor)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            s_capsPushed = true;
            // Normalizes the input, for example 5 becomes 1 and -3 becomes -1.
            int cap = capFor > 0 ? 1 : capFor == 0 ? 0 : -1;
            int previous;
            // When the prefab is missing, previous is left at 0, so a new entry of 0 still gets
            // stored.
            if (s_caps.TryGetValue(prefab, out previous) && previous == cap) return;
            if (previous == 1 && cap != 1)
                EasyBake.SkipEligibility.CapsCoverChanged("the season mod withdrew the cap of '" + prefab + "'");
            // Names past 8192 are not stored, but the revision below still advances.
            if (s_caps.Count < 8192 || s_caps.ContainsKey(prefab))
                s_caps[prefab] = cap;
            // Readers compare this number with the one they saw before to notice any change.
            s_capRevision++;
        }

        internal static bool SnowLayerDrawsTops => s_layerTops;

        internal static void SetSnowLayerOwner(string owner, bool drawsTops)
        {
            // Repeated reports of the same state are ignored, so listeners only hear real changes.
            if (s_layerTops == drawsTops) return;
            s_layerTops = drawsTops;
            EasyBake.PieceCaps.LayerOwnerChanged(drawsTops);
            if (!(EasyBake.SkipEligibility.SnowLayerKey != null && EasyBake.SkipEligibility.SnowLayerKey.Value))
            {
                EasyBakeLog.Info("[Skip] snow layer: " + owner + " " + (drawsTops ? "draws the snow tops" : "stopped") + "; [08 - Snow And Seasons] Baked Pieces Under Snow Layer is off, so nothing changes (1.2.502)");
                return;
            }
            EasyBake.SkipEligibility.SnowLayerChanged(owner + " " + (drawsTops ? "draws the snow tops" : "stopped drawing them"), drawsTops);
        }

        internal static void OnVisualsChanged(Action<int, int> handler)
        {
            s_visuals += handler;
        }

        internal static void RaiseVisualsChanged(int season, int stage)
        {
            // Each handler runs inside its own try block, so one that throws does not stop the
            // ones after it.
            Action<int, int> handlers = s_visuals;
            if (handlers == null) return;
            foreach (Action<int, int> handler in handlers.GetInvocationList())
            {
                try { handler(season, stage); }
                catch (Exception e) { EasyBakeLog.Warn("[EbmApi] a season-change handler threw: " + e.Message); }
            }
        }

        internal static bool RegisterVegetationClone(Material clone, Material source)
        {
            return EbmApi.AnnounceVegetationClone(clone, source);
        }

        internal static void UnregisterVegetationClone(Material clone)
        {
            EbmApi.AnnounceVegetationCloneReleased(clone);
        }
    }
}
