using System.Diagnostics;

namespace BelriNia.EasyBake
{
    // Takes EffectAreas that can never tick out of the updater list: only a Heat area or one that
    // carries a status effect ever fills its character list, so every other kind (player base, no
    // monsters, private property) does nothing per tick. The component stays enabled, so its
    // trigger callbacks still run.
    internal static class EffectAreaIdleSkip
    {
        private static bool s_said;

        internal static void OnEnabled(EffectArea area)
        {
            if (area == null || (area.m_type & EffectArea.Type.Heat) != 0 || !string.IsNullOrEmpty(area.m_statusEffect)) return;
            if (!EffectArea.Instances.Remove(area)) return;
            if (s_said) return;
            s_said = true;
            EasyBakeLog.Info("[EffectArea] idle skip on: areas that can never tick (no heat, no status effect) leave the updater list; their triggers still work");
        }

        // The stack that led here, without this frame, trimmed for a log line.
        internal static string Stack()
        {
            string s = new StackTrace(1, false).ToString().Replace("\n", " | ").Replace("\r", "");
            return s.Length > 600 ? s.Substring(0, 600) + " ..." : s;
        }
    }
}
