using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia.Patches
{
    // Distance-tiered LightFlicker.CustomUpdate: full rate within LightFlickerLodDistance, then
    // the mid, far and distant rates. A skipped update banks its time and hands it to the next
    // real one, so flicker and fade keep their speed. Temporary lights (m_ttl > 0) and lights
    // still fading in run every frame. With LightFlickerViewCull a light whose range is wholly
    // outside the camera runs at the distant rate.
    [HarmonyPatch(typeof(LightFlicker), nameof(LightFlicker.CustomUpdate))]
    public static class LightFlicker_CustomUpdate_Patch
    {
        /// <summary>True once the tiering has run for a light.</summary>
        internal static bool Ran;

        private sealed class State
        {
            public float Bank, NextRun, NextTier, Interval;
        }

        private static readonly ConditionalWeakTable<LightFlicker, State> s_state = new ConditionalWeakTable<LightFlicker, State>();
        private static readonly FieldInfo s_ttl = AccessTools.Field(typeof(LightFlicker), "m_ttl");
        private static readonly AccessTools.FieldRef<LightFlicker, float> TimeRef = AccessTools.FieldRefAccess<LightFlicker, float>("m_time");
        private static readonly AccessTools.FieldRef<LightFlicker, Light> LightRef = AccessTools.FieldRefAccess<LightFlicker, Light>("m_light");
        private static readonly Plane[] s_planes = new Plane[6];
        private static int s_planesFrame = -1;

        [HarmonyPrefix]
        public static bool Prefix(LightFlicker __instance, ref float deltaTime)
        {
            if (!BelriNiaPlugin.LightFlickerLodEnabled.Value) return true;
            if (s_ttl != null && (float)s_ttl.GetValue(__instance) > 0f) return true;
            if (TimeRef(__instance) < __instance.m_fadeInDuration) return true;
            Ran = true;
            State s = s_state.GetOrCreateValue(__instance);
            float now = Time.time;
            if (now >= s.NextTier)
            {
                s.NextTier = now + 1f / BelriNiaPlugin.LightFlickerTierCheckRate.Value;
                s.Interval = Interval(__instance);
            }
            if (s.Interval > 0f && now < s.NextRun)
            {
                s.Bank += deltaTime;
                return false;
            }
            deltaTime += s.Bank;
            s.Bank = 0f;
            s.NextRun = now + s.Interval;
            return true;
        }

        // Seconds between updates for this light's tier; 0 = every frame.
        private static float Interval(LightFlicker flicker)
        {
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            Vector3 at = flicker.transform.position;
            if (cam != null && BelriNiaPlugin.LightFlickerViewCull != null && BelriNiaPlugin.LightFlickerViewCull.Value)
            {
                if (s_planesFrame != Time.frameCount)
                {
                    GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
                    s_planesFrame = Time.frameCount;
                }
                Light light = LightRef(flicker);
                float range = light != null ? light.range : 0f;
                if (!GeometryUtility.TestPlanesAABB(s_planes, new Bounds(at, Vector3.one * (2f * range))))
                    return 1f / BelriNiaPlugin.LightFlickerDistantRate.Value;
            }
            float k = PerformanceProfile.Distance;
            float d = Vector3.Distance(eye, at);
            if (d <= BelriNiaPlugin.LightFlickerLodDistance.Value * k) return 0f;
            if (d <= BelriNiaPlugin.LightFlickerMidDistance.Value * k) return 1f / BelriNiaPlugin.LightFlickerMidRate.Value;
            if (d <= BelriNiaPlugin.LightFlickerFarDistance.Value * k) return 1f / BelriNiaPlugin.LightFlickerFarRate.Value;
            return 1f / BelriNiaPlugin.LightFlickerDistantRate.Value;
        }
    }
}
