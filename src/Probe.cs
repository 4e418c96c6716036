using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace BelriNia.EasyBake
{
    // Named timing probes around EBM's per-frame hooks. They time only while an external profiler
    // (TorvaTra) is loaded or debug logging is on; otherwise Start returns 0 and Stop does nothing.
    // Every 30 s the probes' totals go to the debug log, heaviest first.
    internal static class Probe
    {
        private static bool s_profiler;
        private static readonly Dictionary<string, long[]> s_sums = new Dictionary<string, long[]>();
        private static long s_nextReport;

        internal static void Detect()
        {
            foreach (string key in BepInEx.Bootstrap.Chainloader.PluginInfos.Keys)
                if (key.IndexOf("TorvaTra", System.StringComparison.OrdinalIgnoreCase) >= 0) s_profiler = true;
            if (s_profiler) EasyBakeLog.Info("[Probe] TorvaTra found: EBM's hooks are timed under their EasyBake names");
        }

        private static bool On { get { return s_profiler || EasyBakeLog.DebugOn(); } }

        internal static long Start() { return On ? Stopwatch.GetTimestamp() : 0L; }

        internal static void Stop(string name, long t0)
        {
            if (t0 == 0L) return;
            long now = Stopwatch.GetTimestamp();
            long[] s;
            if (!s_sums.TryGetValue(name, out s)) s_sums[name] = s = new long[2];
            s[0] += now - t0; s[1]++;
            if (s_nextReport == 0L) s_nextReport = now + 30 * Stopwatch.Frequency;
            if (now < s_nextReport) return;
            s_nextReport = now + 30 * Stopwatch.Frequency;
            List<KeyValuePair<string, long[]>> all = new List<KeyValuePair<string, long[]>>(s_sums);
            all.Sort((a, b) => b.Value[0].CompareTo(a.Value[0]));
            StringBuilder sb = new StringBuilder("[Probe] last 30 s:");
            foreach (KeyValuePair<string, long[]> e in all)
                sb.Append(' ').Append(e.Key).Append(' ').Append((e.Value[0] * 1000.0 / Stopwatch.Frequency).ToString("0.0")).Append(" ms x").Append(e.Value[1]).Append(';');
            EasyBakeLog.Debug(sb.ToString());
            s_sums.Clear();
        }
    }
}
