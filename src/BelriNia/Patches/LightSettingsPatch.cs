using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia.Patches
{
    // One quality change, one subscription.
    //
    // Every registered light shares a single graphics-settings-changed hook; when the settings
    // change, each live light re-applies its settings once.
    internal static class LightSettingsEvent
    {
        /// <summary>
        /// A set, so a light enabled again while still registered is held once and re-applied once
        /// per change.
        /// </summary>
        private static readonly HashSet<LightFlicker> s_lights = new HashSet<LightFlicker>();
        private static readonly List<LightFlicker> s_dead = new List<LightFlicker>();
        private static readonly Action<LightFlicker> s_apply =
            AccessTools.MethodDelegate<Action<LightFlicker>>(
                AccessTools.Method(typeof(LightFlicker), "ApplySettings"));

        /// <summary>
        /// The hook is subscribed on the first Add and never unsubscribed.
        /// </summary>
        private static bool s_hooked;
        private static bool s_announced;

        internal static void Add(LightFlicker light)
        {
            if (!s_hooked)
            {
                s_hooked = true;
                GraphicsSettingsManager.GraphicsSettingsChanged += OnChanged;
            }
            s_lights.Add(light);
            if (!s_announced)
            {
                s_announced = true;
                EasyBakeLog.Info("[LightSettingsEvent] lights share one graphics-settings hook instead of one subscription each");
            }
        }

        internal static bool Remove(LightFlicker light) => s_lights.Remove(light);

        private static void OnChanged()
        {
            // Reused across calls and cleared first, so only lights found destroyed in this pass
            // are removed.
            s_dead.Clear();
            foreach (LightFlicker flicker in s_lights)
            {
                // A Unity object can be a false null, so destroyed lights are dropped here.
                if (flicker == null) s_dead.Add(flicker);
                else s_apply.Invoke(flicker);
            }
            // Removal waits until enumeration ends, since changing a HashSet inside its foreach
            // throws.
            foreach (LightFlicker flicker in s_dead) s_lights.Remove(flicker);
            EasyBakeLog.Debug($"[LightSettingsEvent] graphics settings changed: {s_lights.Count} light(s) re-applied, {s_dead.Count} destroyed dropped");
        }
    }

    [HarmonyPatch(typeof(LightFlicker), "OnEnable")]
    public static class LightFlicker_OnEnable_SettingsPatch
    {
        private static readonly AccessTools.FieldRef<LightFlicker, Light> LightRef =
            AccessTools.FieldRefAccess<LightFlicker, Light>("m_light");
        private static readonly AccessTools.FieldRef<LightFlicker, float> TimeRef =
            AccessTools.FieldRefAccess<LightFlicker, float>("m_time");
        private static readonly Action<LightFlicker> Apply =
            AccessTools.MethodDelegate<Action<LightFlicker>>(AccessTools.Method(typeof(LightFlicker), "ApplySettings"));

        [HarmonyPrefix]
        public static bool Prefix(LightFlicker __instance)
        {
            if (!BelriNiaPlugin.LightSettingsEvent.Value) return true;
            // m_time is reset before the light check, so it is cleared even when no Light is
            // attached.
            TimeRef(__instance) = 0f;
            // A flicker without a Light is neither registered nor applied, and the original
            // OnEnable is still skipped.
            if (LightRef(__instance) == null) return false;
            LightSettingsEvent.Add(__instance);
            Apply(__instance);
            // The original OnEnable is skipped, so the light joins Instances here (OnDisable's prefix prunes it).
            LightFlicker.Instances.Add(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(LightFlicker), "OnDisable")]
    public static class LightFlicker_OnDisable_SettingsPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(LightFlicker __instance)
        {
            // Lights not in the shared set, such as those enabled while the option was off, take
            // the original OnDisable.
            if (!LightSettingsEvent.Remove(__instance)) return true;
            // The original OnDisable is skipped here, so Instances is pruned directly.
            LightFlicker.Instances.Remove(__instance);
            return false;
        }
    }
}
