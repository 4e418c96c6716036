using System.Collections;
using HarmonyLib;
using UnityEngine;
using BelriNia.EasyBake;
using BelriNia.Patches;

namespace BelriNia
{
    // Skips ZNetScene.CreateDestroyObjects while nothing it could act on has changed: the
    // reference position is in the same zone, no zone loaded or unloaded, and either no event
    // marked the nearby objects dirty (CreateDestroyDirtyFlag) or the world-wide object count is
    // the same. A real pass still runs every CreateDestroySkipMaxSeconds.
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    public static class ZNetScene_CreateDestroyObjects_Patch
    {
        private static readonly System.Reflection.FieldInfo s_zonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
        private static readonly System.Reflection.FieldInfo s_objectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static bool s_have;
        private static Vector2s s_zone;
        private static int s_zones, s_objects;
        private static float s_lastReal;
        private static int s_skipped, s_passes, s_skippedSinceStatus;
        private static float s_nextReport;

        [HarmonyPrefix]
        public static bool Prefix(bool __runOriginal)
        {
            using (EbmPatchMarkers.CreateDestroy.Auto())
            {
                // Another prefix already skipped the pass: leave that choice alone.
                if (!__runOriginal) return false;
                ZNet net = ZNet.instance;
                if (!BelriNiaPlugin.CreateDestroySkipEnabled.Value || net == null || net.IsDedicated()
                    || ZoneSystem.instance == null || ZDOMan.instance == null) return true;
                Vector2s zone = ZoneSystem.GetZone(net.GetReferencePosition());
                int zoneCount = Count(s_zonesField, ZoneSystem.instance);
                bool dirtyFlag = BelriNiaPlugin.CreateDestroyDirtyFlag != null && BelriNiaPlugin.CreateDestroyDirtyFlag.Value;
                int objects = dirtyFlag ? 0 : Count(s_objectsField, ZDOMan.instance);
                bool changed = !s_have || zone != s_zone || zoneCount != s_zones
                    || (dirtyFlag ? ZdoEventDirty.Dirty : objects != s_objects);
                float now = Time.unscaledTime;
                Report(now);
                if (!changed && now - s_lastReal < BelriNiaPlugin.CreateDestroySkipMaxSeconds.Value)
                {
                    s_skipped++;
                    s_skippedSinceStatus++;
                    return false;
                }
                // A pass forced by the time floor alone: the dirty flag learns whether it missed work.
                if (!changed && dirtyFlag) { ZdoEventDirty.NoteForcedQuietPass(); ZdoEventDirty.ForcedQuietNext(); }
                s_have = true; s_zone = zone; s_zones = zoneCount; s_objects = objects; s_lastReal = now;
                // Cleared before the pass; the pass sets it again if it leaves work owed.
                if (dirtyFlag) ZdoEventDirty.Dirty = false;
                s_passes++;
                return true;
            }
        }

        // The size of a game table read by reflection; -1 when the field is missing.
        private static int Count(System.Reflection.FieldInfo field, object owner)
        {
            ICollection c = field != null ? field.GetValue(owner) as ICollection : null;
            return c != null ? c.Count : -1;
        }

        private static void Report(float now)
        {
            if (now < s_nextReport) return;
            s_nextReport = now + 30f;
            if (BelriNiaPlugin.CreateDestroySkipVerbose.Value && s_skipped + s_passes > 0)
                EasyBakeLog.Debug($"[CDS] last 30 s: skipped {s_skipped} of {s_skipped + s_passes} CreateDestroyObjects ticks");
            s_skipped = s_passes = 0;
        }

        internal static int TakeSkippedSinceStatus()
        {
            int n = s_skippedSinceStatus;
            s_skippedSinceStatus = 0;
            return n;
        }

        internal static void ResetState()
        {
            s_have = false;
            s_skipped = s_passes = s_skippedSinceStatus = 0;
            s_nextReport = 0f;
        }
    }
}
