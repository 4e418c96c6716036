using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Gates that skip a per-frame write of MaterialFaders, portals, and effect fades once the game's own
// Update has finished and nothing later changes the value. The gated methods stay; ours is a Harmony
// gate on a state flag the game itself sets (m_finished / m_active / m_hadTarget), exactly the state
// the method runs off.
namespace BelriNia.EasyBake
{
    /// <summary>
    /// A prefix returning false skips the game's Update for that frame.
    /// </summary>
    [HarmonyPatch(typeof(MaterialFader), "Update")]
    internal static class IdleGates_MaterialFader
    {
        static readonly AccessTools.FieldRef<MaterialFader, bool> s_started =
            AccessTools.FieldRefAccess<MaterialFader, bool>("m_started");
        static readonly AccessTools.FieldRef<MaterialFader.FadeProperty, bool> s_finished =
            AccessTools.FieldRefAccess<MaterialFader.FadeProperty, bool>("m_finished");

        // Skip only once every property of a started fader has finished.
        static bool Prefix(MaterialFader __instance)
        {
            // A fader that has not started, or has no properties, always runs the game's Update.
            if (!IdleGates.On || !s_started(__instance))
                return true;
            var props = __instance.m_fadeProperties;
            if (props == null || props.Count == 0)
                return true;
            // One unfinished property is enough to run the whole Update.
            for (int i = 0; i < props.Count; i++)
                if (!s_finished(props[i]))
                    return true;
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Update")]
    internal static class IdleGates_Portal
    {
        static readonly AccessTools.FieldRef<TeleportWorld, float> s_alpha =
            AccessTools.FieldRefAccess<TeleportWorld, float>("m_colorAlpha");
        /// <summary>
        /// The game's Update runs only while m_colorAlpha is not exactly at its target: 1 with a
        /// target, 0 without.
        /// </summary>
        static readonly AccessTools.FieldRef<TeleportWorld, bool> s_hadTarget =
            AccessTools.FieldRefAccess<TeleportWorld, bool>("m_hadTarget");

        // Each instance's first Update runs the game's write once even when the target already matches,
        // covering a prefab that reaches its first frame parked at the value the game transitions to
        // (the value is the game's own current one, so no frame drawn differs).
        static bool Prefix(TeleportWorld __instance) =>
            !IdleGates.On || IdleGates.FirstLook(__instance) ||
            s_alpha(__instance) != (s_hadTarget(__instance) ? 1f : 0f);
    }

    [HarmonyPatch(typeof(EffectFade), "Update")]
    internal static class IdleGates_EffectFade
    {
        static readonly AccessTools.FieldRef<EffectFade, float> s_intensity =
            AccessTools.FieldRefAccess<EffectFade, float>("m_intensity");
        static readonly AccessTools.FieldRef<EffectFade, bool> s_active =
            AccessTools.FieldRefAccess<EffectFade, bool>("m_active");

        /// <summary>
        /// The game's Update runs only while m_intensity is not exactly at its target: 1 when
        /// active, 0 when not.
        /// </summary>
        static bool Prefix(EffectFade __instance) =>
            !IdleGates.On || IdleGates.FirstLook(__instance) ||
            s_intensity(__instance) != (s_active(__instance) ? 1f : 0f);
    }

    internal static class IdleGates
    {
        internal static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            Enabled = EbmConfigMove.Bind(config, "23 - Performance - World Objects", "IdleGates", true,
                "Skip per-frame writes of finished fades (material faders, portals, effect fades)"
                + " and pause looping particles of placed pieces while off screen.");
            InvulnerableClassifier.AllImmuneWear = EbmConfigMove.Bind(
                config, "23 - Performance - World Objects", "VanillaWearOnInvulnerablePieces", false,
                "Run vanilla wear and support on invulnerable pieces: all-Immune pieces can then "
              + "collapse, and pieces leaning on a floating negative-health piece can too. Off keeps "
              + "what stands today standing. Applies to pieces loaded after the change.");
            EasyBakeLog.Debug("[IdleGates] " + (On ? "on" : "off"));
            // A settings change reapplies culling to every tracked system at once.
            Enabled.SettingChanged += delegate { ApplyToTracked(); };
        }

        internal static bool FirstLook(Object owner)
        {
            // True only the first time an instance ID is seen; entries are not removed here.
            return Written.Add(owner.GetInstanceID());
        }

        // When the setting changes: every tracked looping system follows it; with it off each one goes
        // back to the game's own culling.
        static void ApplyToTracked()
        {
            bool on = On;
            int kept = 0, write = 0;
            // Compacts the list in place, dropping destroyed systems while keeping the order.
            for (int i = 0; i < s_tracked.Count; i++)
            {
                var ps = s_tracked[i];
                if (ps == null)
                    continue;
                s_tracked[write++] = ps;
                kept++;
                var main = ps.main;
                main.cullingMode = on
                    ? ParticleSystemCullingMode.PauseAndCatchup
                    : ParticleSystemCullingMode.Automatic;
            }
            s_tracked.RemoveRange(write, s_tracked.Count - write);
            // Next prune at twice the surviving count, at least 256, so pruning cost stays spread
            // over many additions.
            s_trackedPruneAt = Mathf.Max(256, s_tracked.Count * 2);
            EasyBakeLog.Info($"[IdleGates] turned {(on ? "on" : "off")}: {kept} looping particle system(s) on "
                           + $"placed pieces set to {(on ? "pause off screen" : "the game's own culling")}");
        }

        internal static readonly HashSet<int> Written = new HashSet<int>();

        // Looping particles of placed pieces that were left on the game's default culling. Pieces that
        // never carry particles are remembered by name so the search runs once per shared prefab, not
        // on every spawn.
        static readonly List<ParticleSystem> s_systems = new List<ParticleSystem>(8);
        static readonly HashSet<string> s_noParticles = new HashSet<string>();

        // What was found, so turning the gate off can give each system back the game's own culling.
        static readonly List<ParticleSystem> s_tracked = new List<ParticleSystem>();
        static int s_trackedPruneAt = 256;

        internal static void PauseOffScreen(GameObject go)
        {
            // Non-pieces are skipped. A name already known to carry no particles skips the child
            // search.
            if (go.GetComponent<Piece>() == null || s_noParticles.Contains(go.name))
                return;
            // Includes inactive children, so systems switched on later are covered too.
            go.GetComponentsInChildren(true, s_systems);
            if (s_systems.Count == 0)
            {
                s_noParticles.Add(go.name);
                return;
            }
            bool on = On;
            for (int i = 0; i < s_systems.Count; i++)
            {
                var ps = s_systems[i];
                var main = ps.main;
                // Only looping systems still on Automatic are touched; a culling mode the prefab
                // chose is left as it is. They are tracked even with the gate off, so turning it
                // on later pauses them.
                if (!main.loop || main.cullingMode != ParticleSystemCullingMode.Automatic)
                    continue;
                s_tracked.Add(ps);
                if (!on)
                    continue;
                main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
                s_paused++;
            }
            s_systems.Clear();
            if (s_tracked.Count >= s_trackedPruneAt)
            {
                s_tracked.RemoveAll(delegate (ParticleSystem s) { return s == null; });
                s_trackedPruneAt = Mathf.Max(256, s_tracked.Count * 2);
            }
            if (!s_said && s_paused > 0)
            {
                s_said = true;
                EasyBakeLog.Debug("[IdleGates] looping particles on placed pieces pause off screen; first: " + go.name);
            }
        }

        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        static int s_paused;
        static bool s_said;

        /// <summary>
        /// Counts as on before Bind has run.
        /// </summary>
        internal static bool On => Enabled == null || Enabled.Value;
    }
}
