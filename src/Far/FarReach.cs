using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// One far-drawing distance for every far system at once.
    ///
    /// "Far reach (m)", in the global plugin's own config.
    ///
    /// 0 (the default): nothing changes; each system keeps its own distance key.
    /// Any other value: the impostor trees, the far buildings, the far rocks
    /// and the far lights all draw to that one distance.
    /// </summary>
    internal static class FarReach
	{
        private static ConfigEntry<float> s_shared;

        internal static void Initialize(ConfigFile config)
        {
            // Binds once. A second call, even with another config, is ignored, so the
            // SettingChanged handler is never added twice.
            if (config == null || s_shared != null) return;
            s_shared = EbmConfigMove.Bind(config, "03 - Far Rendering", "Far reach (m)",
                0f, new ConfigDescription(
                    "One far-drawing distance for every far system (impostor trees and rocks, far "
                    + "buildings, far rocks, far lights). 0 = each system uses its own distance "
                    + "key.",
                    new AcceptableValueRange<float>(0f, 6000f)));
            s_shared.SettingChanged += (_, __) => Say("changed");
            Say("bound");
        }

        /// <summary>The system's own distance, unless the shared key asks otherwise.</summary>
        internal static float Or(float own)
        {
            // Before Initialize, or at 0, the caller's own distance passes through. Example:
            // shared 2500, own 1800 gives 2500; shared 0 gives 1800.
            return s_shared != null && s_shared.Value > 0f ? s_shared.Value : own;
        }

        internal static bool Shared
        {
            get { return s_shared != null && s_shared.Value > 0f; }
        }

        /// <summary>
        /// The one drawing distance: the shared key when it is set, otherwise the
        /// largest own reach of the layers that are on (3000 m when none is),
        /// held under the server's far-bases reach, then clamped 600..6000.
        /// EffectiveSource says which way it went and the cap.
        /// </summary>
        internal static float Effective
        {
            // The cap is applied before the clamp, so a server cap below 600 still yields 600.
            // Example: trees 4000 and buildings 2200 on, shared 0, server cap 3500: 4000, then
            // 3500, then 3500 after the clamp.
            get { string _; return Mathf.Clamp(Capped(Pick(out _)), 600f, 6000f); }
        }

        private static float Capped(float r)
        {
            float cap;
            // When CapsReach returns false there is no server cap and the reach is kept.
            return FarBuildingNet.CapsReach(out cap) ? Mathf.Min(r, cap) : r;
        }

        internal static string EffectiveSource
        {
            get
            {
                var p = Pick(out string source) ;
                // The cap is named only when it actually lowers the pick. The 600..6000 clamp is
                // never mentioned here.
                return FarBuildingNet.CapsReach(out float cap) && cap < p
                    ? source + string.Format(", capped at the server's far-bases reach {0:0} m", cap)
                    : source;
            }
        }

        private static float Pick(out string source)
        {
            if (Shared) { source = "Far reach"; return s_shared.Value; }
            // shared key off: the largest reach of the layers that are on
            float best = 0f;
            source = "default 3000 m (no far layer on)";
            // The comparison is strictly greater, so on a tie the layer checked earlier (terrain,
            // trees, rocks, buildings) names the source.
            if (FarTerrainTiles.Wanted && FarTerrainTiles.OwnReach > best)
            { best = FarTerrainTiles.OwnReach; source = "largest layer reach: far terrain"; }
            if (ImpostorEngine.Enabled && ImpostorEngine.OwnDistance > best)
            { best = ImpostorEngine.OwnDistance; source = "largest layer reach: far trees"; }
            if (FarRocks.Enabled && FarRocks.OwnReach > best)
            { best = FarRocks.OwnReach; source = "largest layer reach: far rocks"; }
            if (FarBuildings.Enabled && FarBuildings.OwnReach > best)
            { best = FarBuildings.OwnReach; source = "largest layer reach: far buildings"; }
            // 3000 covers both "no layer on" and "every layer on has reach 0".
            return best > 0f ? best : 3000f;
        }

        /// <summary>
        /// The distance a renderer should draw to: the one shared reach while the
        /// far zone sync is on, otherwise its own clamped distance.
        /// </summary>
        internal static float For(float ownClamped)
        {
            // With sync off, Effective is not consulted at all, so the shared key reaches a
            // renderer only through its own use of Or.
            return FarZoneSet.On ? Effective : ownClamped;
        }

        private static void Say(string why)
        {
            EasyBakeLog.Info(Shared
                ? string.Format("[Far] Far reach {0:0} m ({1}): far impostors, far buildings, far rocks and far lights all draw to it (each clamped to its own range)",
                    s_shared.Value, why)
                : "[Far] Far reach 0 (" + why + "): each far system uses its own distance key");
        }
    }
}
