using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BelriNia
{
    /// <summary>
    /// EBM's one logger: every line goes through the plug-in's BepInEx log source. Debug lines are
    /// written only while a debug switch is on (the PerfCensus key, or a switch another plug-in
    /// registered through EbmApi.RegisterDebugSwitch). With AsyncLog on, lines are queued and written
    /// from a background thread; errors are still written at once.
    /// </summary>
    internal static class EasyBakeLog
    {
        private static ManualLogSource s_log;
        private static ConfigEntry<bool> s_censusKey;
        private static readonly List<Func<bool>> s_debugSwitches = new List<Func<bool>>();
        // Keys InfoFirst has written once; later lines under the same key are Debug lines.
        private static readonly HashSet<string> s_firstSaid = new HashSet<string>();
        private static BlockingCollection<KeyValuePair<LogLevel, string>> s_queue;
        private static Thread s_writer;

        internal static void Bind(ManualLogSource log) { s_log = log; }

        // The key itself is kept, not its value, so a flip in the cfg or by ebm_set applies at once.
        internal static void SetCensusKey(ConfigEntry<bool> key) { s_censusKey = key; }

        internal static void SetDebugSwitch(Func<bool> debugOn)
        {
            if (debugOn == null) return;
            lock (s_debugSwitches) s_debugSwitches.Add(debugOn);
        }

        internal static bool DebugOn()
        {
            if (s_censusKey != null && s_censusKey.Value) return true;
            lock (s_debugSwitches)
            {
                foreach (var on in s_debugSwitches)
                {
                    try { if (on()) return true; } catch { }
                }
            }
            return false;
        }

        internal static void Debug(string message) { if (DebugOn()) Write(LogLevel.Debug, message); }
        internal static void Info(string message) { Write(LogLevel.Info, message); }
        internal static void Warn(string message) { Write(LogLevel.Warning, message); }
        internal static void Error(string message) { Write(LogLevel.Error, message); }

        /// <summary>Info when verify is on, otherwise a Debug line.</summary>
        internal static void Say(bool verify, string message)
        {
            if (verify) Info(message); else Debug(message);
        }

        /// <summary>The first line under a key is an Info line; later ones are Debug lines.</summary>
        internal static void InfoFirst(string key, string message)
        {
            bool first;
            lock (s_firstSaid) first = s_firstSaid.Add(key ?? "");
            if (first) Info(message); else Debug(message);
        }

        /// <summary>True when InfoFirst under this key would write a line now.</summary>
        internal static bool InfoFirstWouldWrite(string key)
        {
            lock (s_firstSaid) if (!s_firstSaid.Contains(key ?? "")) return true;
            return DebugOn();
        }

        internal static void StartAsync(bool on)
        {
            if (!on || s_writer != null) return;
            s_queue = new BlockingCollection<KeyValuePair<LogLevel, string>>();
            var queue = s_queue;
            s_writer = new Thread(() =>
            {
                foreach (var line in queue.GetConsumingEnumerable()) s_log?.Log(line.Key, line.Value);
            }) { IsBackground = true, Name = "EBM log" };
            s_writer.Start();
        }

        /// <summary>Writes what is still queued and goes back to writing each line when it is made.</summary>
        internal static void StopAsync()
        {
            var queue = s_queue;
            var writer = s_writer;
            if (queue == null) return;
            s_queue = null;
            s_writer = null;
            queue.CompleteAdding();
            writer?.Join(2000);
        }

        private static void Write(LogLevel level, string message)
        {
            var queue = s_queue;
            if (queue != null && level != LogLevel.Error)
            {
                try { queue.Add(new KeyValuePair<LogLevel, string>(level, message)); return; }
                catch (InvalidOperationException) { }
            }
            if (s_log != null) s_log.Log(level, message);
            else Console.WriteLine("[" + level + ": EBM] " + message);
        }
    }
}
