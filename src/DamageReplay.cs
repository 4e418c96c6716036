using System.Collections.Generic;
using BelriNia.EasyBake;
using HarmonyLib;
using UnityEngine;

namespace BelriNia
{
    // A hit routed to a skipped piece this client owns reaches no object: it is caught, the piece handed back,
    // and the hit replayed into the real piece once the game has created it (10 s at most).
    [HarmonyPatch(typeof(ZRoutedRpc), "InvokeRoutedRPC", new[] { typeof(long), typeof(ZDOID), typeof(string), typeof(object[]) })]
    internal static class DamageReplay
    {
        private static readonly List<(ZDOID id, HitData hit, float until)> s_pending = new List<(ZDOID, HitData, float)>();
        private static int w_caught, w_replayed, w_lost;
        private static float s_nextSay;

        [HarmonyPrefix]
        private static bool Prefix(ZDOID targetZDO, string methodName, object[] parameters)
        {
            if (methodName != "RPC_Damage" || parameters == null || parameters.Length == 0 || !(parameters[0] is HitData hit)) return true;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetZDO) : null;
            if (zdo == null || !zdo.IsOwner() || !ZoneTracker.IsSkipped(zdo)) return true;
            ZoneTracker.HandBackSkipped(zdo);
            s_pending.Add((targetZDO, hit, Time.unscaledTime + 10f));
            w_caught++;
            return false;
        }

        internal static void Update()
        {
            float now = Time.unscaledTime;
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                var p = s_pending[i];
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.id) : null;
                ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                IDestructible target = view != null ? view.GetComponent(typeof(IDestructible)) as IDestructible : null;
                if (target == null && zdo != null && now < p.until) continue;
                s_pending.RemoveAt(i);
                if (target == null) { w_lost++; continue; }
                target.Damage(p.hit);
                w_replayed++;
            }
            if (now < s_nextSay) return;
            s_nextSay = now + 30f;
            if (w_caught > 0 && EasyBakeLog.DebugOn())
                EasyBakeLog.Debug($"[DamageReplay] last 30 s: {w_caught} hit(s) on skipped pieces caught, {w_replayed} replayed into the real piece, {w_lost} lost (piece gone or never created)");
            w_caught = w_replayed = w_lost = 0;
        }

        internal static void Reset()
        {
            s_pending.Clear();
        }
    }
}
