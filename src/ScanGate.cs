using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia
{
    // Skips the destroy pass's search of the active area while nothing it looks at changed: the
    // near and distant list sizes, the live instance count and the zone are those of the last
    // search, and that search found nothing. A search still runs every second, and every five
    // seconds one it would have skipped runs as a self-check: finding work there counts as wrong.
    internal static class ScanGate
    {
        internal static class Destroy
        {
            private const float SafetySeconds = 1f, SelfCheckSeconds = 5f;
            private static int s_near = -1, s_distant, s_instances;
            private static Vector2s s_zone;
            private static bool s_quiet, s_checking;
            private static float s_lastScan, s_nextCheck;
            internal static int Skipped, Confirmed, Wrong;

            internal static bool CanSkip(int near, int distant, int instances, Vector2s zone)
            {
                using (EbmPatchMarkers.ScanGateDestroy.Auto())
                {
                    bool same = near == s_near && distant == s_distant && instances == s_instances && zone == s_zone;
                    s_near = near; s_distant = distant; s_instances = instances; s_zone = zone;
                    s_checking = false;
                    if (!BelriNiaPlugin.SkipUnchangedScans.Value || !same || !s_quiet) return false;
                    float now = Time.unscaledTime;
                    if (now - s_lastScan >= SafetySeconds) return false;
                    if (now >= s_nextCheck) { s_nextCheck = now + SelfCheckSeconds; s_checking = true; return false; }
                    Skipped++;
                    return true;
                }
            }

            // The search ran and queued this many objects.
            internal static void NoteScanFound(int added)
            {
                if (s_checking) { if (added > 0) Wrong++; else Confirmed++; }
                s_checking = false;
                s_quiet = added == 0;
                s_lastScan = Time.unscaledTime;
            }
        }

        // The status box's line since the last call; null when nothing was skipped.
        internal static string TakeStatus()
        {
            if (Destroy.Skipped == 0 && Destroy.Wrong == 0) return null;
            string s = string.Format("skipped {0:N0} unchanged removal scans; self-check confirmed the skip {1}, {2} wrong",
                Destroy.Skipped, Destroy.Confirmed, Destroy.Wrong);
            if (Destroy.Wrong > 0) s += " (WRONG: turn SkipUnchangedScans off)";
            Destroy.Skipped = Destroy.Confirmed = Destroy.Wrong = 0;
            return s;
        }
    }
}
