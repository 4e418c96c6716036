/*
 * Thins the main camera's fog by a configured factor. The scale is bound once in Initialize; Apply
 * subscribes to Camera.onPreCull and Camera.onPostRender only while the scale is below 1. PreCull
 * saves RenderSettings.fogDensity and multiplies it, and PostRender puts the saved value back for
 * that same camera, so the change lasts only for that one render. On the main camera's first cull,
 * Vedr's fog keys are read from its config by entry definition, and a warning is logged when both
 * scales are active.
 */
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
	/// <summary>
    /// Thins the main view's fog while the MAIN camera renders: its density is
    /// lowered when the main camera culls and restored when that camera's
    /// render ends. Only the main camera, so every other camera keeps the
    /// game's fog. 1.0 (default) doesn't hook at all.
    /// </summary>
    internal static class FarFog
    {
        private static ConfigEntry<float> s_scale;
        /// <summary>
        /// s_applied is true between the main camera's cull and its post-render; s_saved holds the
        /// game's density to put back.
        /// </summary>
        private static bool s_hooked, s_applied;
        private static float s_saved;
        private static Camera s_cam;
        private static bool s_saidDistance;
        // Vedr owns the same RenderSettings.fogDensity through its own key; this
        // scale applies on top of it (main view only, while the main camera
        // renders), so reaching for both thins the world further than intended.
        // Vedr's key is resolved once (reading Vedr's config by entry name:
        // no compile dependency) and the overlap is logged, once per change.
        private static bool s_vedrResolved;
        private static ConfigEntry<float> s_vedrScale;
        private static ConfigEntryBase s_vedrMode;
        private static string s_vedrSaid;

        internal static void Initialize(ConfigFile config)
        {
            // The s_scale check keeps a second Initialize from subscribing SettingChanged again.
            if (config == null || s_scale != null) return;
            s_scale = EbmConfigMove.Bind(config, "03 - Far View", "Far fog scale", 1f,
                new ConfigDescription(
                    "Multiplies the fog density of the main view (0.3 = fog thins to about a third, so "
                    + "far buildings, rocks and trees read out to ~3x the distance). 1 = the game's fog "
                    + "unchanged. Colour and fog mode stay the game's / the fog owner's. With Vedr "
                    + "installed, use Vedr's [30 - Air fog] 'Game fog density scale' instead (Vedr's sky "
                    + "and air fog follow that one, not this) and leave this at 1; a Warning is logged "
                    + "when both are set.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            s_scale.SettingChanged += (_, __) => Apply();
            Apply();
        }

        private static void Apply()
        {
            // 0.999 rather than 1 means a value stored as 1 leaves the camera hooks off.
            bool on = s_scale != null && s_scale.Value < 0.999f;
            // s_hooked keeps the handlers from being added twice or removed when they are not
            // attached.
            if (on && !s_hooked)
            {
                Camera.onPreCull += PreCull;
                Camera.onPostRender += PostRender;
                s_hooked = true;
            }
            else if (!on && s_hooked)
            {
                Camera.onPreCull -= PreCull;
                Camera.onPostRender -= PostRender;
                s_hooked = false;
            }
            EasyBakeLog.Info(on
                ? string.Format("[Far] Far fog scale {0:0.##}: the main view's fog density is multiplied by it while it renders (the 90% distance is logged once the main camera first renders)",
                    s_scale.Value)
                : "[Far] Far fog scale 1: the game's fog is unchanged");
            // Clearing these lets the distance line log again on the next main render and forces
            // the Vedr check to log again.
            s_saidDistance = false;
            s_vedrSaid = null;
            // Before the first main-camera cull, ResolveVedr has not run yet and will call
            // CheckVedr itself.
            if (s_vedrResolved) CheckVedr();
        }

        private static void PreCull(Camera cam)
        {
            // Without the s_applied check, a second cull before post-render would save the already
            // scaled density as the game's.
            if (cam == null || cam != Camera.main || s_applied) return;
            if (!s_vedrResolved) ResolveVedr();
            s_cam = cam;
            s_saved = RenderSettings.fogDensity;
            s_applied = true;
            if (!s_saidDistance)
            {
                s_saidDistance = true;
                // 2.3 is about ln 10, the distance times density at which exponential fog reaches
                // 90%; density 0.01 gives ~230 m, and scale 0.3 gives ~767 m.
                EasyBakeLog.Info(string.Format(
                    "[Far] Far fog scale {0:0.##}: game fog density {1:0.0000} (~{2:0} m to 90% fog), scaled ~{3:0} m while the main view renders",
                    s_scale.Value, s_saved, s_saved > 0f ? 2.3f / s_saved : 0f,
                    s_saved > 0f ? 2.3f / (s_saved * s_scale.Value) : 0f));
            }
            RenderSettings.fogDensity = s_saved * s_scale.Value;
        }

        private static void PostRender(Camera cam)
        {
            // Post-renders of other cameras, or any with nothing applied, leave the density alone.
            if (!s_applied || cam != s_cam) return;
            RenderSettings.fogDensity = s_saved;
            s_applied = false;
        }

        private static void ResolveVedr()
        {
            // Set first so a failed lookup is not retried on every cull.
            s_vedrResolved = true;
            try
            {
                // Without the plugin, s_vedrScale stays null and CheckVedr does nothing.
                if (!Chainloader.PluginInfos.TryGetValue("Norger.Vedr", out var info) || info == null
                    || info.Instance == null) return;
                var cfg = info.Instance.Config;
                if (!cfg.TryGetEntry(new ConfigDefinition("30 - Air fog", "Game fog density scale"), out s_vedrScale)
                    || s_vedrScale == null) return;
                s_vedrScale.SettingChanged += (_, __) => { s_vedrSaid = null; CheckVedr(); };
                var modeDef = new ConfigDefinition("30 - Air fog", "Game fog mode");
                // The mode entry is read untyped, and its changes arrive through the file-wide
                // SettingChanged, filtered to that entry.
                if (cfg.ContainsKey(modeDef))
                {
                    s_vedrMode = cfg[modeDef];
                    cfg.SettingChanged += (_, a) =>
                    {
                        if (a != null && a.ChangedSetting == s_vedrMode) { s_vedrSaid = null; CheckVedr(); }
                    };
                }
                CheckVedr();
            }
            catch (Exception e)
            {
                // Cleared so a half-read setup stays silent rather than warning on partial data.
                s_vedrScale = null;
                EasyBakeLog.Debug("[Far] Far fog scale: Vedr's game fog key not read (" + e.GetType().Name + ")");
            }
        }

        private static void CheckVedr()
        {
            if (s_scale == null || s_vedrScale == null) return;
            // A missing mode entry counts as "Game".
            string mode = s_vedrMode?.BoxedValue?.ToString() ?? "Game";
            // Vedr counts as active when its scale is not 1 or its mode is not "Game"; a Vedr
            // scale of 0.8 with this one at 0.5 warns x0.4 in all.
            bool vedr = Mathf.Abs(s_vedrScale.Value - 1f) > 0.0001f || mode != "Game";
            bool mine = s_scale.Value < 0.999f;
            string line = mine && vedr
                ? string.Format(
                    "[Far] Far fog scale {0:0.##} is set while Vedr owns the game's fog ([30 - Air fog] 'Game fog density scale' {1:0.###}, 'Game fog mode' {2}): the main view's fog is thinned on top of Vedr's (x{3:0.###} in all), and Vedr's sky and air fog do not follow this key. Set EBM [03 - Far View] 'Far fog scale' back to 1.",
                    s_scale.Value, s_vedrScale.Value, mode, s_scale.Value * s_vedrScale.Value)
                : "";
            // The same line twice logs nothing; with no overlap the line is "", so a later overlap
            // warns again.
            if (line == s_vedrSaid) return;
            s_vedrSaid = line;
            if (mine && vedr) EasyBakeLog.Warn(line);
        }
    }
}
