using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Measures how the world fills after a spawn or a teleport: ZNetScene.NrOfInstances is sampled once a second
    // until the count settles (or a cap is reached), and one line is reported . It reads only the public instance
    // count, so the numbers compare across mod stacks .
    internal static class FillTracker
    {
        private const float MinimumWatch = 15f;
        private const int SettledSeconds = 10;
        private const float Steadiness = 0.01f;
        private const float MaximumWatch = 600f;
        /// <summary>
        /// Share of the last count used for the first milestone in the report.
        /// </summary>
        private const float FractionA = 0.95f;
        private const float FractionB = 0.995f;

        private static bool s_watching;
        private static bool s_hadPlayer;
        private static bool s_wasTeleporting;
        private static float s_start;
        private static float s_nextSample;
        private static string s_why;

        internal static bool Watching { get { return s_watching; } }
        internal static float SecondsWatching { get { return s_watching ? Time.unscaledTime - s_start : 0f; } }

        /// <summary>
        /// Room for one sample a second up to the 600 s cap.
        /// </summary>
        private static readonly List<int> s_counts = new List<int>(600);

        // Stamps the first time far buildings are drawn, ever and within the current watch .
        internal static void NoteFarDrawn()
        {
            if (s_farFirstEver < 0f) s_farFirstEver = Time.unscaledTime;
            if (s_watching && s_farAt < 0f) s_farAt = Time.unscaledTime - s_start;
        }

        private static float s_farFirstEver = -1f;
        private static float s_farAt = -1f;

        internal static void Tick()
        {
            Player local = Player.m_localPlayer;
            bool teleporting = local != null && local.IsTeleporting();

            // A teleport starts a fresh first sight of far buildings
            if (teleporting && !s_wasTeleporting) s_farFirstEver = -1f;

            // A watch starts on the first tick that has a local player, and on the tick a teleport
            // ends.
            if (local != null && (!s_hadPlayer || (s_wasTeleporting && !teleporting)))
            {
                Begin(s_hadPlayer ? "after a teleport" : "after the spawn");
            }
            s_hadPlayer = local != null;
            s_wasTeleporting = teleporting;

            if (!s_watching || Time.unscaledTime < s_nextSample) return;
            // The next sample is due one second after this tick, so a late frame shifts every
            // later sample.
            s_nextSample = Time.unscaledTime + 1f;

            ZNetScene scene = ZNetScene.instance;
            // Losing the scene ends the watch without a report.
            if (scene == null) { s_watching = false; return; }

            s_counts.Add(scene.NrOfInstances());

            float t = Time.unscaledTime - s_start;
            int n = s_counts.Count;
            bool settled = false;
            if (t >= MinimumWatch && n >= SettledSeconds)
            {
                int n0 = s_counts[n - 1];
                // With n = 20 this compares sample 19 with sample 10. At 20,000 instances the
                // world counts as settled if the count moved by at most 200.
                int old = s_counts[n - SettledSeconds];

                // Settled when the count moved by no more than the steadiness share over the last samples
                settled = n0 > 0 && Mathf.Abs(n0 - old) <= n0 * Steadiness;
            }

            if (settled || t >= MaximumWatch) Report(settled);
        }

        private static void Begin(string why)
        {
            s_watching = true;
            s_why = why;
            s_start = Time.unscaledTime;
            // Due at once, so the first sample, T+0, is taken on the tick the watch begins.
            s_nextSample = s_start;
            s_farAt = -1f;
            s_counts.Clear();

            EbmChurn.Arrival(why);
        }

        private static void Report(bool settled)
        {
            s_watching = false;
            int n = s_counts.Count;
            int last = n > 0 ? s_counts[n - 1] : 0;
            if (n == 0) return;

            // The seconds from the start at which the count first reached 95 % and 99.5 % of its last value
            int each = -1;
            int near2 = -1;
            for (int i = 0; i < n; i++)
            {
                if (each < 0 && s_counts[i] >= last * FractionA) each = i;
                // The 95 % share is reached no later than 99.5 %, so stopping here never leaves it
                // unset.
                if (near2 < 0 && s_counts[i] >= last * FractionB) { near2 = i; break; }
            }

            string at(int s)
            {
                // Seconds past the last sample print "-": a fill that settles at 40 s shows "-"
                // from +60 on.
                if (s >= n) return "-";
                return s_counts[s].ToString("N0");
            }

            EasyBakeLog.InfoFirst("Fill settled", "[Fill] " + s_why + ": " + (settled ? "settled" : "NOT settled after " + MaximumWatch + " s") + " at " + last.ToString("N0") + " instances; "
                + "95 % at T+" + each + " s, 99.5 % at T+" + near2 + " s; "
                + "count at T+0 " + at(0) + ", +30 " + at(30) + ", +60 " + at(60) + ", +120 " + at(120) + ", +180 " + at(180)
                + " s; far buildings first drawn at " + (s_farAt >= 0 ? "T+" + s_farAt.ToString("0.0") + " s"
                    : s_farFirstEver >= 0f && s_farFirstEver <= s_start ? "before the spawn (T-" + (s_start - s_farFirstEver).ToString("0.0") + " s, under the loading screen)"
                    : "- (none this fill)") + " (EBM's measure; reads only the instance count, so it compares across stacks)");
        }
    }
}
