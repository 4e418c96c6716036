/*
 * Tick waits until the local player has existed for 60 s of unscaled time, then runs RunNow once
 * and writes its line at debug level. RunNow counts every rigidbody, ZSyncTransform and collider
 * that FindObjectsByType returns, and times its own scan with Stopwatch. It can also be called
 * directly with any label.
 */
using System.Diagnostics;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect
{
    // PhysicsCensus, with Debug logging: ONE scan of rigidbodies, ZSyncTransforms and colliders 60 s after the local
    // player spawns, with the cost of that frame. ebm_physcensus runs one on demand.
    internal static class PhysicsCensus
    {
        /// <summary>
        /// Negative means no spawn time is recorded yet. It is reset whenever there is no local
        /// player, so a new spawn restarts the 60 s wait.
        /// </summary>
        private static float s_spawnAt = -1f;
        private static bool s_done;

        internal static void Tick()
        {
            if (s_done || BelriNiaPlugin.PhysicsCensus == null || !BelriNiaPlugin.PhysicsCensus.Value || !EasyBakeLog.DebugOn()) return;
            if (Player.m_localPlayer == null) { s_spawnAt = -1f; return; }
            float now = Time.unscaledTime;
            if (s_spawnAt < 0f) s_spawnAt = now;
            if (now - s_spawnAt < 60f) return;
            // Set before the scan; nothing shown here clears it, so Tick scans at most once.
            s_done = true;
            EasyBakeLog.Debug(RunNow("60 s after spawn"));
        }

        internal static string RunNow(string label)
        {
            long t0 = Stopwatch.GetTimestamp();
            int awake = 0, kinematic = 0, enabled = 0, triggers = 0, meshes = 0;
            Rigidbody[] bodies = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
            foreach (Rigidbody b in bodies)
            {
                // A kinematic body counts only as kinematic, never as awake. A sleeping
                // non-kinematic body counts in neither.
                if (b.isKinematic) kinematic++;
                else if (!b.IsSleeping()) awake++;
            }
            int syncs = Object.FindObjectsByType<ZSyncTransform>(FindObjectsSortMode.None).Length;
            Collider[] cols = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
            foreach (Collider c in cols)
            {
                if (c.enabled) enabled++;
                if (c.isTrigger) triggers++;
                if (c is MeshCollider) meshes++;
            }
            // Ticks to milliseconds: 25,000 ticks at a 10 MHz frequency gives 2.5 ms.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // A null or empty label leaves no space before the colon.
            return $"[PhysicsCensus]{(string.IsNullOrEmpty(label) ? "" : " " + label)}: {bodies.Length} rigidbodies ({awake} awake, {kinematic} kinematic), {syncs} ZSyncTransforms, {cols.Length} colliders ({enabled} enabled, {triggers} triggers, {meshes} mesh colliders); the scan took {ms:0.0} ms";
        }
    }
}
