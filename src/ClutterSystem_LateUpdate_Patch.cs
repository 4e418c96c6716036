using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelriNia
{
    // Skips ClutterSystem.LateUpdate while the player stands still: the grass set is the same
    // frame to frame. A pass still runs once the player moves ClutterLodMoveThreshold, every
    // ClutterLodMaxSeconds, and whenever a rebuild is pending.
    [HarmonyPatch(typeof(ClutterSystem), "LateUpdate")]
    public static class ClutterSystem_LateUpdate_Patch
    {
        // Looked up leniently: a game without the field just never forces a pass through it.
        private static readonly FieldInfo s_forceRebuild = AccessTools.Field(typeof(ClutterSystem), "m_forceRebuild");
        private static bool s_have;
        private static Vector3 s_at;
        private static float s_lastPass;
        private static int s_skipped, s_moved, s_ttl, s_rebuild, s_noPlayer, s_disabled;
        private static float s_nextLog;

        [HarmonyPrefix]
        public static bool Prefix(ClutterSystem __instance)
        {
            bool run = Decide(__instance);
            float now = Time.unscaledTime;
            if (BelriNiaPlugin.ClutterLodVerbose.Value && now >= s_nextLog)
            {
                s_nextLog = now + 5f;
                EasyBakeLog.Debug($"[ClutterLod] last 5 s: skipped {s_skipped}; passed: moved {s_moved}, ttl {s_ttl}, rebuild pending {s_rebuild}, no local player {s_noPlayer}, disabled {s_disabled}");
                s_skipped = s_moved = s_ttl = s_rebuild = s_noPlayer = s_disabled = 0;
            }
            return run;
        }

        private static bool Decide(ClutterSystem clutter)
        {
            if (!BelriNiaPlugin.ClutterLodEnabled.Value) { s_disabled++; s_have = false; return true; }
            Player player = Player.m_localPlayer;
            if (player == null) { s_noPlayer++; s_have = false; return true; }
            Vector3 at = player.transform.position;
            float now = Time.unscaledTime;
            float move = BelriNiaPlugin.ClutterLodMoveThreshold.Value;
            if (!s_have || (at - s_at).sqrMagnitude > move * move) s_moved++;
            else if (now - s_lastPass >= BelriNiaPlugin.ClutterLodMaxSeconds.Value) s_ttl++;
            else if (s_forceRebuild != null && (bool)s_forceRebuild.GetValue(clutter)) s_rebuild++;
            else { s_skipped++; return false; }
            s_have = true; s_at = at; s_lastPass = now;
            return true;
        }

        internal static void ResetState()
        {
            s_have = false;
            s_skipped = s_moved = s_ttl = s_rebuild = s_noPlayer = s_disabled = 0;
        }
    }
}
