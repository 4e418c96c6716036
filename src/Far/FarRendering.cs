using BepInEx.Configuration;
using System;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// The master switch of EBM's own far drawing: far terrain, far trees, far
    /// rocks, far buildings and the far terrain lights.
    ///
    /// "Far Rendering" in [03 - Far Rendering] of the global config, off by
    /// default. Off: none of them draw, whatever their own switch says. On:
    /// each far renderer draws when its own switch is on. A renderer
    /// subscribes to Changed.
    /// </summary>
    internal static class FarRendering
	{
        internal const string Section = "03 - Far Rendering";

        private static ConfigEntry<bool> s_master;
        internal static bool On
        {
            // Reads as off until Initialize has bound the key.
            get { return s_master != null && s_master.Value; }
        }

        internal static event Action Changed;

        internal static void Initialize(ConfigFile config)
        {
            // Binds once, so the SettingChanged handler is attached only once.
            if (config == null || s_master != null) return;
            s_master = EbmConfigMove.Bind(config, Section, "Far Rendering", false,
                "Master switch for all of EBM's own far drawing (far terrain, far trees, far rocks, "
                + "far buildings, far lights). Off = none of them draw, whatever their own switches "
                + "below say. On = each one draws when its own switch is on. Live.");
            s_master.SettingChanged += (_, __) =>
            {
                EasyBakeLog.Info("[Far] Far Rendering " + (On
                    ? "on: each far renderer follows its own switch"
                    : "off: every far renderer is off"));
                // The delegate is copied once so the null check and the loop see the same
                // subscriber list.
                var handler = Changed;
                // Each subscriber is called on its own, so one that throws is logged and the rest
                // still hear the change.
                if (handler != null) foreach (Action h in handler.GetInvocationList())
                {
                    try { h(); }
                    catch (Exception e)
                    { EasyBakeLog.Warn("[Far] a far renderer threw on the Far Rendering change: "
                        + e.GetType().Name + ": " + e.Message); }
                }
            };
            EasyBakeLog.Info("[Far] Far Rendering " + (On ? "on" : "off")
                + " at start ([03 - Far Rendering] Far Rendering)");
        }
    }
}
