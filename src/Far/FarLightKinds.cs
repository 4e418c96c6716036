using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// The glow kinds of the far lights: every registered prefab with a point light (fires, torches,
    /// lamps; not workshops such as smelters, kilns or cooking stations, whose fire stays dark), with its
    /// colour, glow size, the light's local offset, and whether it burns fuel.
    /// </summary>
    internal static class FarLightKinds
    {
        internal sealed class Kind
        {
            public int Hash;
            public Color Color;
            public float Size;
            public Vector3 LightLocal;
            /// <summary>Within this distance the real light is expected to show; no glow is drawn.</summary>
            public float LodDistance;
            /// <summary>A fireplace: lit only while it has fuel.</summary>
            public bool Fire;
            public bool Infinite;
            public float SecPerFuel;
        }

        private static readonly Dictionary<int, Kind> s_kinds = new Dictionary<int, Kind>();
        private static ZNetScene s_builtFor;

        internal static int Count => s_kinds.Count;

        /// <summary>Reads the kinds once per scene; false while there is no scene or no glow kind.</summary>
        internal static bool Build()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;
            if (s_builtFor == scene) return s_kinds.Count > 0;
            s_builtFor = scene;
            s_kinds.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Smelter>() != null || prefab.GetComponent<CookingStation>() != null) continue;
                Light light = null;
                foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                    if (l.type == LightType.Point || l.type == LightType.Spot) { light = l; break; }
                if (light == null) continue;
                Fireplace fire = prefab.GetComponent<Fireplace>();
                int hash = prefab.name.GetStableHashCode();
                s_kinds[hash] = new Kind
                {
                    Hash = hash,
                    Color = light.color,
                    // A glow about a fifth of the light's reach, at least half a metre.
                    Size = Mathf.Max(0.5f, light.range * 0.2f),
                    LightLocal = prefab.transform.InverseTransformPoint(light.transform.position),
                    LodDistance = Mathf.Max(20f, light.range * 2f),
                    Fire = fire != null,
                    Infinite = fire != null && fire.m_infiniteFuel,
                    SecPerFuel = fire != null ? Mathf.Max(0.01f, fire.m_secPerFuel) : 0f,
                };
            }
            EasyBakeLog.Debug("[FarLights] " + s_kinds.Count + " glow kind(s) from " + scene.m_prefabs.Count + " prefab(s)");
            return s_kinds.Count > 0;
        }

        internal static bool TryGet(int prefabHash, out Kind kind) => s_kinds.TryGetValue(prefabHash, out kind);

        /// <summary>Live object: its fuel as the ZDO holds it now.</summary>
        internal static bool Burning(Kind kind, ZDO zdo, DateTime now)
        {
            if (!kind.Fire) return true;
            return Burning(kind, zdo.GetInt(ZDOVars.s_state, 1), zdo.GetFloat(ZDOVars.s_fuel, 0f), zdo.GetLong(ZDOVars.s_lastTime, 0L), now);
        }

        /// <summary>
        /// A snapshot judged against the game time: state 0 is put out; otherwise the fuel left at
        /// lastTicks burns down at the kind's rate until now.
        /// </summary>
        internal static bool Burning(Kind kind, int state, float fuel, long lastTicks, DateTime now)
        {
            if (!kind.Fire) return true;
            if (state == 0) return false;
            if (kind.Infinite) return true;
            double burnt = lastTicks > 0L ? Math.Max(0.0, (now - new DateTime(lastTicks)).TotalSeconds) / kind.SecPerFuel : 0.0;
            return fuel - burnt > 0.0;
        }
    }
}
