using System;
using System.IO;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect
{
    /// <summary>
    /// Remembers, across runs, that the last session died in a GPU driver.
    ///
    /// A driver-side crash tears the game down: no managed exception and no log
    /// line of our own. So the first frame of a launch writes a marker next to the
    /// cache and arms a ten-minute countdown; the countdown running out or a clean
    /// shutdown removes the marker. A session that dies of its own accord (an
    /// exception, a kill, a power cut) leaves the marker behind, and then the
    /// Player-prev.log is read for a GPU fingerprint - only a found fingerprint
    /// changes the path, so an ordinary crash costs nothing.
    /// </summary>
    internal static class IndirectCrashGuard
    {
        private const string FileName = "indirect_running.txt";
        private const float GoodSeconds = 600f; // survived this long = trust the next launch
        /// <summary>
        /// Only the last 512 KiB of the previous log is searched. A fingerprint written earlier
        /// than that is not found.
        /// </summary>
        private const int TailBytes = 512 * 1024;

        private static bool s_checked, s_marked;
        /// <summary>
        /// A negative value means no countdown is armed. Time.unscaledTime never goes below zero.
        /// </summary>
        private static float s_clearAt = -1f;
        private static string s_reason;

        private static bool On
        {
            // A missing config entry counts as on.
            get { return BelriNiaPlugin.IndirectCrashFallback == null || BelriNiaPlugin.IndirectCrashFallback.Value; }
        }

        private static string MarkerPath
        {
            get { return MeshCacheStore.BaseDir == null ? null : Path.Combine(MeshCacheStore.BaseDir, FileName); }
        }

        /// <summary>True when the previous session crashed on this path and the option asks to avoid doing so again.</summary>
        internal static bool FallBackThisSession(out string why)
        {
            // Must run before the first Frame(), which overwrites the previous session's marker
            // with this session's own. The verdict is worked out once and kept in s_reason for the
            // rest of the session.
            if (!s_checked) { s_checked = true; Check(); }
            why = s_reason;
            return s_reason != null;
        }

        internal static void Frame()
        {
            // The countdown is armed only when WriteMarker succeeds. With the option off, or with
            // no cache directory, s_clearAt stays -1 and this branch never removes anything.
            if (!s_marked)
            {
                s_marked = true;
                WriteMarker();
            }
            else if (s_clearAt >= 0f && Time.unscaledTime >= s_clearAt)
            {
                s_clearAt = -1f;
                RemoveMarker();
            }
        }

        internal static void CleanExit() { RemoveMarker(); }

        /// <summary>
        /// Reports whether the crash history is known at all, and whether a
        /// confirmed graphics crash was ever recorded. It is unknown while there is
        /// no marker location, or while a marker is still on disk.
        /// </summary>
        internal static bool CrashHistoryKnown(out bool crashed)
        {
            crashed = false;
            string marker = MarkerPath;
            if (marker == null) return false;
            string dir = Path.GetDirectoryName(marker);
            // A marker still on disk means the current session has not yet survived its ten
            // minutes, or a previous one has not been checked.
            if (File.Exists(marker)) return false;
            crashed = File.Exists(Path.Combine(dir, SeenFileName));
            return true;
        }

        private static void WriteMarker()
        {
            if (!On) return;
            try
            {
                string p = MarkerPath;
                if (p == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, Application.version + "\n");
                // For example, a marker written at 12 s of unscaled time is removed at 612 s.
                s_clearAt = Time.unscaledTime + GoodSeconds;
            }
            catch (Exception ex) { EasyBakeLog.Debug("[Indirect] crash marker not written: " + ex.Message); }
        }

        private static void RemoveMarker()
        {
            try
            {
                string p = MarkerPath;
                if (p != null && File.Exists(p)) File.Delete(p);
            }
            catch (Exception ex) { EasyBakeLog.Debug("[Indirect] crash marker not removed: " + ex.Message); }
        }

        /// <summary>
        /// One file next to the marker that records the time and the fingerprint of
        /// a confirmed graphics crash. It is never deleted here: the file's sense at
        /// any moment is "a confirmed crash once happened".
        /// </summary>
        private const string SeenFileName = "indirect_fallback_seen.txt";

        private static void Check()
        {
            try
            {
                string p = MarkerPath;
                if (p == null || !File.Exists(p)) return;
                // The write time is taken before the delete. It is used to reject logs that are
                // older than the marker.
                DateTime markedAt = File.GetLastWriteTimeUtc(p);
                // The delete happens even with the option off, so enabling it later never acts on
                // a stale marker.
                File.Delete(p); // one look; as empty either way
                if (!On) return; // the marker and the countdown still do their own bookkeeping
                string why = FindGpuCrash(markedAt);
                if (why == null)
                {
                    EasyBakeLog.Debug("[Indirect] the last session ended without a clean quit, with no graphics crash in its log (killed, or another cause): the GPU path stays on");
                    return;
                }
                s_reason = "the last session crashed in the graphics driver on this path (" + why + "), so this one session uses the " +
                           "instanced path; the next launch tries it again, or ebm_indirect on now";
                EasyBakeLog.Warn("[Indirect] " + s_reason);
                try
                {
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(p), SeenFileName),
                        DateTime.UtcNow.ToString("o") + " " + why + "\n");
                }
                catch { /* the record is a courtesy; the verdict above stands */ }
            }
            catch (Exception ex) { EasyBakeLog.Debug("[Indirect] crash marker check skipped: " + ex.Message); }
        }

        /// <summary>
        /// Looks at the tail of Player-prev.log - the log of the session that just
        /// ended - for a graphics crash fingerprint. Returns a short description of
        /// what was found, or null when the log is missing, untouched since the
        /// marker was written, quiet, or about something else.
        /// </summary>
        private static string FindGpuCrash(DateTime markedAt)
        {
            string cur = Application.consoleLogPath;
            if (string.IsNullOrEmpty(cur)) return null;
            string dir = Path.GetDirectoryName(cur);
            string prev = Path.Combine(dir, "Player-prev.log");
            if (!File.Exists(prev)) return null;
            // A log last written before the marker belongs to an earlier session, not the one that
            // left the marker.
            if (File.GetLastWriteTimeUtc(prev) < markedAt) return null; // user deleted logs / a session that never ran

            string text;
            using (FileStream fs = new FileStream(prev, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // want is at most 512 KiB, so the cast cannot overflow. A file shorter than that
                // is read whole.
                int want = (int)Math.Min(fs.Length, TailBytes);
                fs.Seek(-want, SeekOrigin.End);
                byte[] buf = new byte[want];
                int got = 0;
                while (got < want)
                {
                    int n = fs.Read(buf, got, want - got);
                    // A zero read stops the loop early if the file shrank meanwhile. Only the
                    // bytes actually read are decoded.
                    if (n <= 0) break;
                    got += n;
                }
                // Seeking to an arbitrary byte can split a UTF-8 character at the start. It
                // decodes as a replacement character, which no ASCII needle can match.
                text = System.Text.Encoding.UTF8.GetString(buf, 0, got);
            }
            foreach (string needle in new[] { "failed to create buffer", "DEVICE_REMOVED", "DEVICE_HUNG", "DEVICE_RESET" })
            {
                // Case-insensitive. The first needle in list order that occurs anywhere in the
                // tail is the one reported.
                if (text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return needle;
            }
            // Case-sensitive. Without this marker, no stack trace is examined.
            if (text.IndexOf("Crash!!!", StringComparison.Ordinal) < 0) return null;

            // A fatal signal with a native stack trace: any frame in a graphics
            // stack module (Direct3D, DXGI, vendor drivers, Vulkan) counts.
            int dump = text.LastIndexOf("OUTPUTTING STACK TRACE", StringComparison.Ordinal);
            // LastIndexOf takes the most recent dump in the tail.
            if (dump < 0) return null;
            int end = text.IndexOf("END OF STACKTRACE", dump, StringComparison.Ordinal);
            // When the end marker is missing (the log was cut off), the rest of the text is taken.
            string stack = end > dump ? text.Substring(dump, end - dump) : text.Substring(dump);
            foreach (string line in stack.Split('\n'))
            {
                // Only frame lines starting with "0x" count. The module is the text inside the
                // first pair of parentheses, so "0x01 (dxgi) x" gives "dxgi".
                if (!line.StartsWith("0x", StringComparison.Ordinal)) continue;
                int open = line.IndexOf('(');
                int close = open >= 0 ? line.IndexOf(')', open + 1) : -1;
                if (open < 0 || close <= open) continue;
                string module = line.Substring(open + 1, close - open - 1);
                foreach (string gfx in new[] { "d3d11", "dxgi", "nvlddmkm", "nvwgf2um", "atidxx", "igd10", "amdxx", "nvoglv", "vulkan-1" })
                {
                    if (module.IndexOf(gfx, StringComparison.OrdinalIgnoreCase) >= 0)
                        return "a crash inside " + module + " (stack frame)";
                }
            }
            return null; // a signal, but not in the graphics stack
        }
    }
}
