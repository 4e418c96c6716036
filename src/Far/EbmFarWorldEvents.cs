using System;
using HarmonyLib;

namespace BelriNia.EasyBake.Far
{
  // Says when a world has been started or joined, and when it closes.
  internal static class EbmFarWorldEvents
  {
    // Set while the world is in use, and cleared when it closes.
    internal static bool IsWorldReady { get; private set; }

    // The id of the world now in use, 0 when there is none.
    internal static long WorldUid { get; private set; }

    internal static event Action<long> WorldReady;
    internal static event Action WorldClosed;

    // Raises an event to each subscriber in turn, so one that throws does not keep it from the rest.
    private static void Raise(Delegate h, string name, Action<Delegate> call, string detail = null)
    {
      int v_subscribers = 0; // raised to so far
      // Each subscriber is called on its own through the invocation list, so one that throws does
      // not stop the others.
      if (h != null) foreach (var v_subscriber in h.GetInvocationList())
      {
        v_subscribers++;
        try { call(v_subscriber); }
        catch (Exception v_end)
        {
          EasyBakeLog.Warn("[EbmFarWorldEvents] " + name + " subscriber " + v_subscriber.Method.DeclaringType?.FullName + "."
            + v_subscriber.Method.Name + " threw: " + v_end.Message);
        }
      }
      EasyBakeLog.Debug("[EbmFarWorldEvents] " + name + " raised" + (detail != null ? " (" + detail + ")" : "") + " to " + v_subscribers + " subscriber(s)");
    }

    // A subscriber added later is told straight away if the world is already ready, not held until the next
    // start.
    internal static void WhenWorldReady(Action<long> a_handler)
    {
      if (a_handler == null) return;
      // The handler is subscribed before the ready check, so it also hears every later start.
      WorldReady += a_handler;
      if (!IsWorldReady) return;
      long v_uid = WorldUid;
      try { a_handler(v_uid); }
      catch (Exception v_end) { EasyBakeLog.Warn("[EbmFarWorldEvents] a WorldReady subscriber threw: " + v_end.Message); }
    }

    private static void SetWorld(long a_uid, string a_where)
    {
      // The state is set before raising, so subscribers that read IsWorldReady or WorldUid see the
      // new world.
      IsWorldReady = true; WorldUid = a_uid;
      Raise(WorldReady, "WorldReady", d => ((Action<long>)d)(a_uid), "uid " + a_uid + ", " + a_where);
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class ZNet_Awake
    {
      // Runs after Awake, when IsServer gives a right answer; a server announces its world here.
      [HarmonyPriority(Priority.Last)]
      private static void Postfix(ZNet __instance)
      {
        try { if (__instance.IsServer() && ZNet.World != null) SetWorld(ZNet.World.m_uid, "server start"); }
        catch (Exception v_end) { EasyBakeLog.Debug("[EbmFarWorldEvents] world ready (server) skipped: " + v_end.Message); }
      }
    }

    // A client announces the world it joined here. The condition keeps this from repeating on later peer
    // info once the world has been announced.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class ZNet_RPC_PeerInfo
    {
      private static void Postfix(ZNet __instance)
      {
        try { if (!__instance.IsServer() && !IsWorldReady && ZNet.World != null) SetWorld(ZNet.World.m_uid, "joined server"); }
        catch (Exception v_end) { EasyBakeLog.Debug("[EbmFarWorldEvents] peer info skipped: " + v_end.Message); }
      }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class ZNet_OnDestroy
    {
      /// <summary>
      /// As a prefix this runs before ZNet's own OnDestroy, so subscribers are told while ZNet
      /// still exists.
      /// </summary>
      private static void Prefix()
      {
        if (!IsWorldReady) return; // no world was announced, so there is none to close
        // Cleared before raising, so subscribers already see no world, and a handler added
        // afterwards is not called until the next start.
        IsWorldReady = false; WorldUid = 0L;
        Raise(WorldClosed, "WorldClosed", d => ((Action)d)());
      }
    }
  }
}
