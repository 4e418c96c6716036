using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia
{
    /// <summary>
    /// Seam to an optional Core mod. Every member binds to a delegate installed at runtime;
    /// while nothing is installed each one is a silent no-op or fallback.
    /// </summary>
    internal static class CoreLink
    {
        /// <summary>
        /// LineFit takes a line and the columns its prefix already uses, and returns the fitted
        /// line; Fit returns that result as is.
        /// </summary>
        internal static Func<string, int, string> LineFit;
        internal static Func<int> ConsoleColumnsSource;
        internal static Func<string, int> PrefixColumnsSource;
        /// <summary>
        /// Core counts as present once the exclusion, line-fit or frame-timer delegate is
        /// installed; the gravity, snow and column sources do not count.
        /// </summary>
        internal static bool Present => BakeExclusion != null || LineFit != null || FrameTimer != null;

        internal static void SayIfAbsent() { }

        internal static Func<GameObject, bool> BakeExclusion;
        internal static Func<Vector3, Vector3> GravityUp;
        internal static Func<Vector3, float> SnowBase;
        /// <summary>Reported columns, or 0 until one is reported.</summary>
        internal static int ConsoleColumns
        {
            get
            {
                // A throwing column source reads as 0, the same as when no width has been
                // reported.
                try { return ConsoleColumnsSource != null ? ConsoleColumnsSource.Invoke() : 0; }
                catch { return 0; }
            }
        }

        /// <summary>Fits a scroll line to the reported width, or returns it unchanged until one is reported.</summary>
        internal static string Fit(string text, int prefixColumns)
        {
            // Each wrapper here catches what the installed delegate throws, so a failing companion
            // mod gets the uninstalled fallback and never breaks the caller.
            if (LineFit == null) return text;
            try { return LineFit.Invoke(text, prefixColumns); }
            catch { return text; }
        }

        /// <summary>Columns written before a line's text for <paramref name="source"/>, or 0 until it is reported.</summary>
        internal static int PrefixColumnsFor(string source)
        {
            try { return PrefixColumnsSource != null ? PrefixColumnsSource.Invoke(source) : 0; }
            catch { return 0; }
        }

        internal static bool IsExcludedFromBaking(GameObject go)
        {
            // While ForeignCall.Off reports this call as off, nothing is excluded; a throw is
            // reported through ForeignCall.Failed and also counts as not excluded.
            if (BakeExclusion == null || EasyBake.ForeignCall.Off("EbmApi", "bake exclusion")) return false;
            try { return BakeExclusion.Invoke(go); }
            catch (Exception e) { EasyBake.ForeignCall.Failed("EbmApi", "bake exclusion", e); return false; }
        }

        /// <summary>Subscribe to the moment the composed exclusion set may have changed.</summary>
        private static readonly List<Action> s_exclusionListeners = new List<Action>();
        internal static void OnExclusionsChanged(Action handler)
        {
            // Null handlers are dropped; a handler added twice runs twice, and none is ever
            // removed.
            if (handler != null) s_exclusionListeners.Add(handler);
        }

        internal static void RaiseExclusionsChanged()
        {
            // Each listener runs in its own try, so one that throws does not stop the rest; the
            // error only reaches the debug log.
            foreach (Action h in s_exclusionListeners)
            {
                try { h(); }
                catch (Exception e) { EasyBakeLog.Debug("[EbmApi] exclusions listener threw: " + e.Message); }
            }
        }

        /// <summary>The snow reference height at a position, 0 until a source is installed.</summary>
        internal static float SnowBaseAt(Vector3 pos)
        {
            if (SnowBase == null) return 0f;
            try { return SnowBase.Invoke(pos); }
            catch { return 0f; }
        }
        /// <summary>
        /// Lets callers tell a reported up apart from the world-up fallback that Up returns when
        /// nothing is installed.
        /// </summary>
        internal static bool HasUp => GravityUp != null;

        /// <summary>Gravity's up reported by the planet mod, or world up when none is loaded or it declines.</summary>
        internal static Vector3 Up(Vector3 pos)
        {
            // A throw from the planet mod also yields world up.
            try { return GravityUp != null ? GravityUp.Invoke(pos) : Vector3.up; }
            catch { return Vector3.up; }
        }
        internal static Action<string, long> FrameTimer;
        internal static Func<bool> FrameTimerOn;

        /// <summary>Live switch for the on-screen timer - follows the shared setting.</summary>
        internal static bool TimerEnabled
        {
            get
            {
                // Needs both the timer and its switch installed; a switch that throws reads as
                // off.
                try { return FrameTimer != null && FrameTimerOn != null && FrameTimerOn.Invoke(); }
                catch { return false; }
            }
        }

        /// <summary>Hands a phase its measured ticks; a no-op until Core is present.</summary>
        internal static void Record(string label, long ticks)
        {
            // Follows the same rule as bake exclusion: skipped while ForeignCall.Off says so, and
            // failures are reported and swallowed.
            if (FrameTimer == null || EasyBake.ForeignCall.Off("EbmApi", "frame timer")) return;
            try { FrameTimer.Invoke(label, ticks); }
            catch (Exception e) { EasyBake.ForeignCall.Failed("EbmApi", "frame timer", e); }
        }
        internal static BepInEx.Configuration.ConfigFile Config;
        internal static Func<BepInEx.Configuration.ConfigDefinition, bool> AdvancedKey;
        /// <summary>
        /// Trims every line and joins them with ", " into a single debug line.
        /// </summary>
        internal static void MiniBox(string title, string[] lines) => EasyBakeLog.Debug(title + ": " + string.Join(", ", lines.Select(l => l.Trim())));
        internal readonly struct Segment { public readonly string Text; public readonly ConsoleColor Color; public Segment(string text, ConsoleColor color) { Text = text; Color = color; } }
        internal static void PrintBanner(Segment[][] lines) { }
        /// <summary>
        /// Tuple order is group, title, order, admin-only, builder, the order RegisterHelp adds
        /// them in.
        /// </summary>
        internal static readonly System.Collections.Generic.List<(string owner, string headline, int rows, bool shown, Action<HelpWriter> render)> HelpSections = new System.Collections.Generic.List<System.ValueTuple<string, string, int, bool, Action<HelpWriter>>>();

        /// <summary>
        /// Appends Markdown-style lines to the shared builder; every call ends with the platform
        /// newline.
        /// </summary>
        internal sealed class HelpWriter
        {
            private readonly StringBuilder _sb;
            internal HelpWriter(StringBuilder sb) { _sb = sb; }
            /// <summary>Writes one `# ` heading.</summary>
            public void Header(string text) => _sb.Append("# ").AppendLine(text);
            public void SubHeader(string text) => _sb.Append("## ").AppendLine(text);
            public void AdminHeader(string text) => _sb.Append("## (admin) ").AppendLine(text);
            public void Paragraph(string text) => _sb.AppendLine(text);
            public void Bullet(string text) => _sb.Append("- ").AppendLine(text);
            public void Divider() => _sb.AppendLine("---");
        }
        internal static void RegisterStatus(string source, Func<string> line) => StatusLine = line;
        internal static Func<string> StatusLine;
        /// <summary>Hands Core the plugin's config.</summary>
        internal static void WatchConfig(BepInEx.Configuration.ConfigFile config) => Config = config;
        /// <summary>
        /// Replaces any config set earlier by WatchConfig; the predicate returns true for keys
        /// shown as Advanced.
        /// </summary>
        internal static void MarkAdvanced(BepInEx.Configuration.ConfigFile config, Func<BepInEx.Configuration.ConfigDefinition, bool> isAdvanced) { Config = config; AdvancedKey = isAdvanced; }
        /// <summary>Registers a help section for the shared modlist printer.</summary>
        internal static void RegisterHelp(string modId, string group, string title, int order, Action<HelpWriter> build, bool adminOnly = false) =>
            HelpSections.Add((group, title, order, adminOnly, build));
    }
}
