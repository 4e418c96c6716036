/*
 * Counts, at most once per 30 s of unscaled time and only while RendererCensus and debug logging
 * are on, the enabled MeshRenderers that cast shadows, how many are shadows-only and how many a
 * camera sees now, beside the EBM batches that hold instances and cast.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    // RendererCensus, with Debug logging: every 30 s a [CasterCensus] line of the shadow casters Unity still draws
    // itself, beside EBM's casting batches. One scene-wide search each time.
    internal static class CasterCensus
    {
        private static float s_next;

        internal static void Tick()
        {
            if (BelriNiaPlugin.RendererCensus == null || !BelriNiaPlugin.RendererCensus.Value || !EasyBakeLog.DebugOn()) return;
            float now = Time.unscaledTime;
            if (now < s_next) return;
            // The next census is scheduled before the search, so each one costs a single scan.
            s_next = now + 30f;
            int casters = 0, only = 0, visible = 0, batches = 0;
            foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || r.forceRenderingOff || r.shadowCastingMode == ShadowCastingMode.Off) continue;
                casters++;
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) only++;
                // Casters counted but not visible are reported as casting from off screen.
                if (r.isVisible) visible++;
            }
            EbmIndirect.ForEachBatch(b => { if (b.Count > 0 && b.Shadows != ShadowCastingMode.Off) batches++; });
            EasyBakeLog.Debug($"[CasterCensus] vanilla shadow casters: {casters} enabled MeshRenderer(s), {only} shadows-only, {visible} visible to a camera now, {casters - visible} casting from off screen; EBM batches casting: {batches}");
        }
    }
}
