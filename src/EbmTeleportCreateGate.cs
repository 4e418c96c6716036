using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // While the local player is teleporting, a create pass does not stop at
    // the "active area not loaded" check: IsActiveAreaLoaded answers loaded
    // inside CreateObjects. Each object is instead held back by the zone
    // readiness check until its own zone exists in the zone system.
    [HarmonyPatch]
    internal static class EbmTeleportCreateGate
    {
        private static int s_depth;
        private static bool s_teleporting;
        private static int s_passes, s_early, s_held;
        private static float s_nextLog;
        private static bool s_said;
        private static FieldInfo s_zonesField;
        private static bool s_zonesResolved;

        private static bool On => BelriNiaPlugin.TeleportCreateGate != null
            && BelriNiaPlugin.TeleportCreateGate.Value;

        private static bool ZoneExists(ZoneSystem zs, Vector2s zone)
        {
            if (!s_zonesResolved)
            {
                s_zonesResolved = true;
                s_zonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
            }
            // If m_zones cannot be read as an IDictionary, every zone counts as existing and
            // nothing is held.
            return !(s_zonesField?.GetValue(zs) is IDictionary zones) || zones.Contains(zone);
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First + 1)]
        private static void Enter(ZNetScene __instance)
        {
            // s_depth counts nested CreateObjects calls. Only the outermost call decides the
            // teleport state, and inner calls inherit it.
            if (s_depth++ > 0) return;
            // The outermost pass is timed for the zone-load diagnostics (CreatePost in Leave).
            EbmZoneLoadDiag.CreatePre(__instance);
            Player p = Player.m_localPlayer;
            // Fixed at entry: a teleport that ends mid-pass leaves the gate open until the
            // outermost call leaves.
            s_teleporting = On && p != null && p.IsTeleporting();
            if (!s_teleporting) return;
            s_passes++;
            if (!s_said)
            {
                s_said = true;
                EasyBakeLog.Info("[TeleportGate] teleport create gate on: create passes may start early, each object waits for its own zone's ground");
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
        [HarmonyFinalizer]
        private static void Leave(ZNetScene __instance)
        {
            // A finalizer runs however CreateObjects exits, so depth and the flag unwind even on a
            // throw. The guard keeps depth from going below zero.
            if (s_depth > 0 && --s_depth > 0) return;
            EbmZoneLoadDiag.CreatePost(__instance);
            s_teleporting = false;
            Report();
        }

        [HarmonyPatch(typeof(ZoneSystem), "IsActiveAreaLoaded")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool AreaPrefix(ref bool __result)
        {
            // only inside a create pass that started while teleporting
            if (s_depth == 0 || !s_teleporting) return true;
            // Answering loaded and skipping the original lets the pass go on past the area check.
            __result = true;
            s_early++;
            return false;
        }

        [HarmonyPatch(typeof(ZoneSystem), "IsZoneReadyForType")]
        [HarmonyPostfix]
        private static void ReadyPostfix(ZoneSystem __instance, Vector2s zoneID, ref bool __result)
        {
            // This only narrows the answer. A zone already reported not ready stays so, and a
            // ready zone is held while it is absent from m_zones.
            if (!__result || s_depth == 0 || !s_teleporting) return;
            if (ZoneExists(__instance, zoneID)) return;
            __result = false;
            s_held++;
        }

        private static void Report()
        {
            if (s_passes == 0 || !EasyBakeLog.DebugOn()) return;
            float now = UnityEngine.Time.unscaledTime;
            if (now < s_nextLog) return;
            if (s_nextLog > 0f)
                EasyBakeLog.Debug($"[TeleportGate] last 30 s: {s_passes} create pass(es) while teleporting, " +
                    $"area answered loaded early {s_early} time(s), {s_held} object check(s) held for a zone with no ground yet");
            s_nextLog = now + 30f;
            s_held = s_early = s_passes = 0;
        }
    }
}
