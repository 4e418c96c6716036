using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Finds whatever destroys EffectAreas. The stack of the first destroy per
    // prefab identifies it, and a count per prefab is logged every 30 seconds.
    //
    // Only touches EffectArea, and only logs while the debug setting is on. Every
    // other destroy is left entirely to the game.
    [HarmonyPatch(typeof(EffectArea), "OnDestroy")]
    internal static class EffectArea_OnDestroy_Source
    {
        private static readonly Dictionary<string, int> s_byPrefab = new Dictionary<string, int>();

        private static readonly HashSet<string> s_stacked = new HashSet<string>();

        private static float s_next;

        private static void Prefix(EffectArea __instance)
        {
            if (__instance == null || !EasyBakeLog.DebugOn())
            {
                return;
            }

            var ros = __instance.GetComponentInParent<ZNetView>();
            // Areas with no ZNetView above them are grouped by their root object's name.
            var prefab = ros != null ? Utils.GetPrefabName(ros.gameObject) : __instance.transform.root.name;
            s_byPrefab.TryGetValue(prefab, out var seen);
            // Prefabs already counted keep counting, but a new prefab is added only while fewer
            // than 64 are tracked, so the map stays bounded within one window.
            if (seen > 0 || s_byPrefab.Count < 64)
            {
                s_byPrefab[prefab] = seen + 1;
            }

            // At most 6 stacks are logged per window. Clearing this with the counts lets a
            // prefab's stack be logged again in the next window.
            if (s_stacked.Count < 6 && s_stacked.Add(prefab))
            {
                EasyBakeLog.Debug("[EffectAreaSource] EffectArea destroyed under " + prefab + " (object '" + __instance.gameObject.name + "'), destroyed by: " + EffectAreaIdleSkip.Stack());
            }

            var now = Time.realtimeSinceStartup;
            // s_next starts at zero, so the first destroy seen with debug on reports at once,
            // listing only that prefab.
            if (now < s_next)
            {
                return;
            }

            s_next = now + 30f;
            var sb = new StringBuilder("[EffectAreaSource] EffectAreas destroyed in the last 30 s by prefab:");
            foreach (var kv in s_byPrefab)
            {
                sb.Append(' ').Append(kv.Key).Append(' ').Append(kv.Value).Append(';');
            }

            EasyBakeLog.Debug(sb.ToString());
            s_byPrefab.Clear();
            s_stacked.Clear();
        }
    }

    // Hands each enabled EffectArea to the idle-skip handling while that setting
    // is on.
    [HarmonyPatch(typeof(EffectArea), "OnEnable")]
    internal static class EffectArea_OnEnable_IdleSkip
    {
        private static void Postfix(EffectArea __instance)
        {
            if (!BelriNiaPlugin.EffectAreaIdleSkipEnabled.Value)
            {
                return;
            }

            EffectAreaIdleSkip.OnEnabled(__instance);
        }
    }
}
