using HarmonyLib;
using System.Collections.Generic;
using BelriNia.EasyBake;

namespace BelriNia.Patches
{
  internal static class ZdoEventDirty
  {
    private static bool s_forcedQuiet;
    private static bool s_announced;
    private static int s_forced;
    private static int s_missed;
    private static float s_nextLine;

    // Something changed that the creation pass has to look at. Whatever marks
    // this makes the next pass a real one.
    internal static bool Dirty = true;

    internal static void Mark()
    {
      Dirty = true;
    }

    // Counts a pass that was forced by the once-a-second floor rather than by
    // the flag. If such a pass finds work anyway, the flag missed it.
    internal static void NoteForcedQuietPass()
    {
      s_forced++;
    }

    // Runs after a creation pass. If work is still owed (a pending destroy or an
    // object not yet created), the flag is set so the next pass is a real one.
    internal static void AfterPass(List<ZDO> near, List<ZDO> distant, bool destroyOwed)
    {
      // With either setting off, or on a dedicated server, nothing is counted and Dirty is left as
      // it is.
      if (!BelriNiaPlugin.CreateDestroyDirtyFlag.Value
        || !BelriNiaPlugin.CreateDestroySkipEnabled.Value)
      {
        return;
      }
      if (ZNet.instance == null || ZNet.instance.IsDedicated())
      {
        return;
      }
      if (destroyOwed || AnyUncreated(near) || AnyUncreated(distant))
      {
        // Work found on a forced pass means no event had set the flag for it.
        if (s_forcedQuiet)
        {
          s_missed++;
        }
        Dirty = true;
      }
      // Cleared after every pass that gets this far, so a missed count is charged only to the pass
      // right after ForcedQuietNext.
      s_forcedQuiet = false;
      if (!s_announced)
      {
        s_announced = true;
        EasyBakeLog.Info("[CDS] quiet passes are skipped by event (CreateDestroyDirtyFlag), a real pass still runs at least once a second");
      }
      float now = UnityEngine.Time.unscaledTime;
      // s_nextLine starts at 0, so the first pass logs at once. After that, counts cover 60 s
      // windows: a pass at 125.0 s logs and sets the next line for 185.0 s.
      if (now >= s_nextLine)
      {
        s_nextLine = now + 60f;
        EasyBakeLog.Debug($"[CDS] dirty flag, last 60 s: {s_forced} forced quiet pass(es), {s_missed} found work the flag missed");
        s_forced = 0;
        s_missed = 0;
      }
    }

    /// <summary>
    /// An empty list has nothing uncreated and returns false.
    /// </summary>
    private static bool AnyUncreated(List<ZDO> list)
    {
      for (int i = 0; i < list.Count; i++)
      {
        if (!list[i].Created)
        {
          return true;
        }
      }
      return false;
    }

    // Marks the next pass as one forced by the once-a-second floor.
    internal static void ForcedQuietNext()
    {
      s_forcedQuiet = true;
    }
  }

  // ZNetScene.CreateObjects is the pass that creates or destroys objects.
  [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
  public static class ZdoEventDirty_CreateObjectsPatch
  {
    [HarmonyPostfix]
    public static void Postfix(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
      using (EbmPatchMarkers.DirtyAfterPass.Auto())
      {
        ZdoEventDirty.AfterPass(currentNearObjects, currentDistantObjects, DestroyTimeSlicer.Pending);
      }
    }
  }

  // ZNetScene.OnZDODestroyed is called whenever a ZDO is destroyed, so the
  // zone tracker hears about every destroyed piece.
  [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
  public static class ZNetScene_OnZDODestroyed_BakeInvalidate_Patch
  {
    [HarmonyPrefix]
    public static void Prefix(ZDO zdo)
    {
      // While batching is inactive, the zone tracker is not told about destroys.
      if (!BelriNiaPlugin.BatchingActive())
      {
        return;
      }
      try
      {
        ZoneTracker.OnZdoDestroyed(zdo);
      }
      catch
      {
        // A throw here would skip the base game's handling of the destroy.
      }
    }
  }
}
