/*
 * Guards calls into another mod: Get and Do run the delegate, and when it throws, Failed records
 * the mod.member key and warns, after which Off makes later calls to that key be skipped, with Get
 * returning its fallback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BelriNia.EasyBake
{
    internal static class ForeignCall
    {
        private static readonly HashSet<string> s_off = new HashSet<string>(StringComparer.Ordinal);

        internal static bool Off(string mod, string member) { return s_off.Count > 0 && s_off.Contains(mod + "." + member); }

        internal static void Failed(string mod, string member, Exception ex)
        {
            // A key already in the set means the warning was already given, so each key warns only
            // once.
            if (!s_off.Add(mod + "." + member)) return;
            // Targets invoked through reflection wrap their exception in
            // TargetInvocationException, so the inner one is reported when present.
            Exception real = (ex as TargetInvocationException)?.InnerException ?? ex;
            EasyBakeLog.Warn("[EBM] " + mod + "'s " + member + " threw (" + real?.GetType().Name + ": " + real?.Message
                + "). EBM stops calling it this session and uses its own behaviour instead. This is a problem in "
                + mod + " or between " + mod + " and EBM, not in your world.");
        }

        internal static T Get<T>(string mod, string member, Func<T> call, T fallback)
        {
            if (call == null || Off(mod, member)) return fallback;
            try { return call(); }
            catch (Exception ex) { Failed(mod, member, ex); return fallback; }
        }

        internal static void Do(string mod, string member, Action call)
        {
            if (call == null || Off(mod, member)) return;
            try { call(); }
            catch (Exception ex) { Failed(mod, member, ex); }
        }
    }
}
