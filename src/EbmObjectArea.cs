using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    [HarmonyPatch]
    internal static class EbmObjectArea
    {
        // ---- idle skip ----------------------------------------------------
        // The full object-area pass is skipped when the pacer is active, the
        // destroy queue is empty, the zone has been scanned once and the
        // pacer was seeded for the current zone. With the event-driven mode
        // on, a light pass creates the waiting distant objects between full
        // gathers, and a full gather still runs at least every FullGap
        // seconds and whenever the synced simulation distance changed.
        private static long s_skipped;
        private static long s_light, s_run, s_full;
        private static float s_nextFull;
        private static float s_nextReport;
        private static bool s_idleSaid, s_eventSaid;
        // Set for the session when a light pass throws; the full pass then
        // runs as before.
        private static bool s_eventBroken;
        private static bool s_cmd;
        private static bool s_haveSd;
        private static SimulationDistance s_fullSd;

        private static bool IdleOn => BelriNiaPlugin.IdleObjectAreaSkip != null && BelriNiaPlugin.IdleObjectAreaSkip.Value;
        private static bool EventOn => !s_eventBroken && (s_override < 0
            ? (BelriNiaPlugin.EventDrivenObjectArea != null && BelriNiaPlugin.EventDrivenObjectArea.Value)
            : s_override == 1);
        /// <summary>
        /// With no config entry, the forced full gather comes every 1 second.
        /// </summary>
        private static float FullGap => BelriNiaPlugin.EventAreaFullPassSeconds == null
            ? 1f : BelriNiaPlugin.EventAreaFullPassSeconds.Value;

        private static bool SameSimDistance()
        {
            // No recorded gather, or one reset by the command or a shutdown, counts as changed and
            // forces a full pass.
            if (!s_haveSd) return false;
            return ZNet.instance.GetSyncedSimulationDistance().Equals(s_fullSd);
        }

        /// <returns>true when the full pass is to be skipped this frame</returns>
        internal static bool TrySkip(ZNetScene scene)
        {
            // Both switches are required; with either one off, no frame is ever skipped.
            if (!IdleOn || !DestroyTimeSlicer.RemovalPassOn) return false;
            bool ev = EventOn;
            // Event mode off: pacer work also forces the full pass. A pending
            // destroy always does.
            if (!StreamPacer.Active || (!ev && StreamPacer.HasWork) || DestroyTimeSlicer.Pending)
            {
                s_run++;
                return false;
            }
            // The zone is recomputed from the reference position on every call. Moving into a new
            // zone forces full passes until the pacer is seeded for it.
            if (!DestroyTimeSlicer.ScannedThisZone || !StreamPacer.SeededFor(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition())))
            {
                s_run++;
                return false;
            }
            float ct = UnityEngine.Time.unscaledTime;

            if (ev)
            {
                // Letting the full pass run is what refreshes s_distantPending, s_fullSd and
                // s_nextFull in AfterFullPassBody.
                if (ct >= s_nextFull || !SameSimDistance())
                {
                    s_run++; // a full gather is due
                    return false;
                }
                if (StreamPacer.HasWork || s_distantPending.Count > 0)
                {
                    // creates between full gathers come from the light pass
                    if (!LightPass(scene)) { s_run++; return false; }
                    s_light++;
                }
                else s_skipped++;
                Report(ct);
                return true;
            }

            if (DestroyTimeSlicer.IdleScanDue)
            {
                s_run++;
                return false;
            }
            s_skipped++;
            if (!s_idleSaid)
            {
                s_idleSaid = true;
                EasyBakeLog.Info("[Stream] idle object-area skip on: with nothing to create or remove, the full pass runs 10 times a second and on any change");
            }
            Report(ct);
            return true;
        }

        private static Action<ZNetScene, List<ZDO>, List<ZDO>> s_createObjects;
        private static readonly List<ZDO> s_distantPending = new List<ZDO>();
        private static readonly List<ZDO> s_noNear = new List<ZDO>();
        private static AccessTools.FieldRef<ZNetScene, List<ZDO>> s_distantRef;

        private static int s_override = -1; // console: -1 cfg, 0 off, 1 on - session only, the cfg is never touched

        internal static void RegisterCommand()
        {
            if (s_cmd) return;
            s_cmd = true;
            new Terminal.ConsoleCommand("ebm_eventarea",
                "[on|off|cfg] - BelriNia: event-driven object area for this session only (the cfg is not changed); no argument = show.",
                OnCommand, true);
        }

        private static void OnCommand(Terminal.ConsoleEventArgs args)
        {
            // args[0] is the command itself, and matching ignores case. With no argument, nothing
            // changes and only the status is shown.
            string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (mode == "on") s_override = 1;
            else if (mode == "off") s_override = 0;
            else if (mode == "cfg") s_override = -1;
            else if (mode.Length > 0)
            {
                args.Context?.AddString("ebm_eventarea: use on, off or cfg");
                return;
            }
            if (mode.Length > 0)
            {
                // a change takes effect on the next frame, not after the rest of the
                // full gap the old setting granted
                s_nextFull = 0f;
                // Clearing s_haveSd also makes SameSimDistance false, so the very next TrySkip
                // lets a full gather run.
                s_haveSd = false;
                EasyBakeLog.Info($"[Stream] ebm_eventarea {mode}: event driven object area is now {(EventOn ? "ON" : "OFF")} for this session (cfg untouched)");
            }
            args.Context?.AddString($"ebm_eventarea: {(EventOn ? "ON" : "OFF")} ({(s_override < 0 ? "from the cfg" : "session override")}{(s_eventBroken ? ", stood down after an error" : "")})");
        }

        private static bool LightPass(ZNetScene scene)
        {
            try
            {
                if (s_createObjects == null)
                    s_createObjects = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(
                        AccessTools.Method(typeof(ZNetScene), "CreateObjects",
                            new[] { typeof(List<ZDO>), typeof(List<ZDO>) }));

                // Drop every entry that is no longer waiting: already
                // created, or no longer valid.
                for (int i = s_distantPending.Count - 1; i >= 0; i--)
                {
                    ZDO z = s_distantPending[i];
                    if (z == null || z.Created || !z.IsValid())
                    {
                        s_distantPending[i] = s_distantPending[s_distantPending.Count - 1];
                        s_distantPending.RemoveAt(s_distantPending.Count - 1);
                    }
                }

                // With an empty near list, CreateObjects handles only the waiting distant objects.
                s_noNear.Clear(); // no near area needs a check on a light pass
                s_createObjects(scene, s_noNear, s_distantPending);
                if (!s_eventSaid)
                {
                    s_eventSaid = true;
                    EasyBakeLog.Info($"[Stream] event driven object area on: between full gathers creates come from the event queue; a full gather at least every {FullGap:0.0} s and on any change");
                }
                return true;
            }
            catch (Exception e)
            {
                s_eventBroken = true;
                EasyBakeLog.Warn("[Stream] event driven object area stood down for this session after an error; the full pass runs as before: " + e.Message);
                return false;
            }
        }

        // A skipped frame skips the full pass; a pass another prefix skipped stays skipped.
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPrefix]
        private static bool BeforeFullPass(ZNetScene __instance, bool __runOriginal)
        {
            return __runOriginal && !TrySkip(__instance);
        }

        // The body runs under its own profiler marker.
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterFullPass(ZNetScene __instance, bool __runOriginal)
        {
            using (EbmPatchMarkers.ObjectArea.Auto())
                AfterFullPassBody(__instance, __runOriginal);
        }

        private static void AfterFullPassBody(ZNetScene __instance, bool __runOriginal)
        {
            // __runOriginal: leave it alone if an earlier prefix skipped the pass
            if (!__runOriginal || !EventOn
                || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            try
            {
                // The field is resolved lazily. A failure here lands in the catch below, and every
                // later frame then runs the full pass.
                if (s_distantRef == null)
                    s_distantRef = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentDistantObjects");
                List<ZDO> live = s_distantRef(__instance);
                // The pending list is rebuilt from this pass's own distant list, keeping only
                // objects not yet created.
                s_distantPending.Clear();
                if (live != null)
                    for (int i = 0; i < live.Count; i++)
                    {
                        ZDO z = live[i];
                        if (z != null && !z.Created) s_distantPending.Add(z);
                    }
                s_fullSd = ZNet.instance.GetSyncedSimulationDistance();
                s_haveSd = true;
                // Unscaled time, so pausing or changing the time scale does not stretch the gap.
                // Example: FullGap 1 at t=10.0 forces the next full gather at t≥11.0.
                s_nextFull = UnityEngine.Time.unscaledTime + FullGap;
                s_full++;
            }
            catch
            {
                s_haveSd = false; // cannot prove SimDist unchanged: run passes
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
        [HarmonyPostfix]
        private static void OnShutdown()
        {
            // Nothing gathered from the old scene is handed to a later light pass.
            s_distantPending.Clear();
            s_haveSd = false;
            s_nextFull = 0f;
        }

        private static void Report(float now)
        {
            // s_nextReport starts at 0, so the first call only arms the 30 s window and logs
            // nothing.
            if (now < s_nextReport) return;
            if (s_nextReport > 0f && EasyBakeLog.DebugOn())
                EasyBakeLog.Debug($"[Stream] object area, last 30 s: {s_skipped} idle pass(es) skipped, " +
                    $"{s_light} light, {s_run} full ({s_full} full gather(s) under the event area); " +
                    $"{s_distantPending.Count} distant object(s) waiting");
            s_skipped = s_run = s_light = s_full = 0;
            s_nextReport = now + 30f;
        }
    }
}
