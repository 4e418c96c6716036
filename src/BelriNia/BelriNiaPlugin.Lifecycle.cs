using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BelriNia.EasyBake;
using BelriNia.EasyBake.Indirect;
using BelriNia.Patches;
using HarmonyLib;
using UnityEngine;
using Indirect = BelriNia.EasyBake.Indirect;

namespace BelriNia
{
    public partial class BelriNiaPlugin : BaseUnityPlugin
    {
        // Config sections kept after a removed subsystem's option was deleted: the
        // option's enabling section disappears with its last key, and a section
        // holding only a (commented) default line looks as if something active went
        // missing. Each listed section is forgotten from the loaded file together
        // with the live entries of that subsystem; the next save rewrites the file
        // without it. (Section, first key) pairs.
        private static readonly string[,] RetiredKeys = new string[,]
        {
            { "Optimize", "CreateDestroySkipScoped" },
            { "Optimize", "DeferCreatePacingToFgn" },
            { "Optimize", "StreamPacer" },
        };

        /// <summary>
        /// A disable in progress: RemovePatches defers while the zone tracker still holds
        /// relocations (putting an object back where it is drawn removes it from the render
        /// lists), and the next updates finish the job once every handed-back object shows its
        /// real pose again. Negative means no disable in progress; set to Time.unscaledTime when
        /// the switch flips off. An enable inside the window cancels it.
        /// </summary>
        private static float s_disablingSince = -1f;
        internal static bool Disabling { get { return s_disablingSince >= 0f; } }

        private static string DescribeStatus()
        {
            int skipped = ZNetScene_CreateDestroyObjects_Patch.TakeSkippedSinceStatus();
            string budget = ZNetScene_CreateObjectsSorted_Budget.TakeStatus();
            string scan = ScanGate.TakeStatus();
            // This joins the two status parts and skips whichever is null. "a" and null give "a",
            // both present give "a; b", and both null return null when nothing was skipped.
            budget = scan == null ? budget : budget == null ? scan : scan + "; " + budget;
            string idle = skipped > 0 ? string.Format("skipped {0:N0} idle CreateDestroyObjects ticks", skipped) : null;
            if (idle == null) return budget;
            if (budget != null) return idle + "; " + budget;
            return idle;
        }

        private IEnumerator EmitCompactBannerWhenZNetReady()
        {
            // Awake can be scheduled before loading has finished. Waiting for prefab
            // registration in addition to ZNetScene prevents the complementary failure
            // mode, while the bounded delay still emits a warning on a broken host.
            while (ZNetScene.instance == null ||
                ZNetScene.instance.m_prefabs == null ||
                ZNetScene.instance.m_prefabs.Count == 0)
                yield return null;
            // Also wait for the first frame boundary rather than execution position
            // inside our existing ZNetScene.Awake postfix. This closes the remaining
            // early-frame BepInEx log gap without adding BepInEx's optional Console.
            yield return new WaitForEndOfFrame();
            // If the banner throws, a plain one-line notice still reports the load.
            try
            {
                DorriRaBanner.Print();
            }
            catch (System.Exception ex)
            {
                EasyBakeLog.Info(PluginName + " v" + PluginVersion + " loaded. (banner failed: " + ex.Message + ")");
            }
        }

        private void ApplyPatches()
        {
            // Patching twice would stack a second set of patches on the same game methods.
            if (_patchesApplied) return;

            int ok = 0, failed = 0, gameMethods = 0;
            var failedClasses = new System.Collections.Generic.List<string>();
            foreach (System.Type type in EbmPatchSafety.PatchTypes(typeof(BelriNiaPlugin).Assembly))
            {
                // Types without their own HarmonyPatch attribute carry no patches and are skipped.
                // The type list may contain nulls.
                if (type == null || type.GetCustomAttributes(typeof(HarmonyPatch), inherit: false).Length == 0)
                    continue;
                try
                {
                    // Harmony's own count: every game method actually patched, across every
                    // patch kind (postfix, prefix, transpiler).
                    System.Collections.Generic.List<System.Reflection.MethodInfo> processorPatched =
                        _harmony.CreateClassProcessor(type).Patch();
                    if (processorPatched != null) gameMethods += processorPatched.Count;
                    ok++;
                }
                catch (System.Exception ex)
                {
                    failed++;
                    failedClasses.Add(type.Name);
                    // A class that failed midway has its already applied parts taken off again, so
                    // it never runs half-patched.
                    int undone = EbmPatchSafety.RollBack(_harmony, type);
                    System.Exception inner = EbmPatchSafety.Innermost(ex);
                    EasyBakeLog.Error("Patch " + type.Name + " failed (" + inner.GetType().Name + ": " + inner.Message + "); " +
                        "that part of EBM is off this session, the rest works" +
                        (undone > 0 ? "; " + undone + " part(s) it had already applied were removed again, " +
                        "so it never runs half-way" : ""));
                }
            }
            // This is set even when some classes failed, so RemovePatches still unpatches and
            // resets what did apply.
            _patchesApplied = true;
            EasyBakeLog.Info(string.Format(
                "{0} v{1} active — {2} patches registered ({3} game methods), {4} skipped{5}. ",
                PluginName, PluginVersion, ok, gameMethods, failed,
                failed > 0 ? ": " + string.Join(", ", failedClasses) : "") +
                "Batching=" + (BatchingEnabled.Value ? "on" : "off") +
                ", Prewarm=" + (PrewarmEnabled.Value ? "on" : "off") + ".");
        }

        /// <summary>
        /// The disable's second half: lift the patches and the tracker's holds once every
        /// handed-back piece shows its real pose again (ZoneTracker must keep the holds
        /// until then), capped so a break in the tick can never strand the patches.
        /// </summary>
        private void FinishDisableIfLanded()
        {
            // A negative value means no disable is in progress.
            if (s_disablingSince < 0f) return;
            float elapsed = Time.unscaledTime - s_disablingSince;
            bool landed = ZoneTracker.HandBacksLandedAndHoldsExpired();
            // The disable waits for the tracker to report every handed-back piece landed, capped
            // at 60 s of unscaled time so pausing or a zero time scale cannot stall it. For
            // example, a switch-off at 100 s always finishes by 160 s, whether or not the holds
            // expired.
            if (!landed && elapsed < 60f) return;
            // This is cleared before RemovePatches, so Disabling reads false from here on and this
            // second half runs only once.
            s_disablingSince = -1f;
            RemovePatches();
            EasyBakeLog.Info($"{PluginName} disable finished after {elapsed:0.0} s: " +
                (landed ? "every handed-back piece exists and the support holds expired"
                        : "60 s cap reached, remaining stand-ins released") +
                "; patches removed, subsystem state reset.");
        }

        private void RemovePatches()
        {
            if (!_patchesApplied) return;
            // UnpatchSelf removes every patch made under this Harmony instance's id, including
            // those of classes applied before a failure.
            try { _harmony?.UnpatchSelf(); }
            catch (System.Exception ex) { EasyBakeLog.Error("UnpatchSelf failed: " + ex.Message); }
            // Each reset is guarded on its own, so one throwing does not skip the rest. The flag
            // clears regardless, which lets ApplyPatches run again.
            try { ZoneTracker.Reset(); } catch { }
            try { DamageReplay.Reset(); } catch { }
            try { ZNetScene_CreateDestroyObjects_Patch.ResetState(); } catch { }
            try { ClutterSystem_LateUpdate_Patch.ResetState(); } catch { }
            _patchesApplied = false;
        }

        private void OnDestroy()
        {
            // EBM indirect draws RENDER directly until Shutdown runs, and the process can keep
            // rendering a few frames past this callback while Unity quits. Release the GPU
            // buffers and materials with the plugin.
            EbmIndirect.Shutdown();
            if (!s_quitting) RemovePatches();
            // The log stops last, so failures from the shutdown steps above still get written.
            EasyBakeLog.StopAsync();
        }

        private void Update()
        {
            // The finally records the cost even when the inner update throws. Update accumulates
            // into slot 0 and LateUpdate into slot 1.
            long selfT0 = EbmSelfCost.T();
            try { UpdateInner(); }
            finally { EbmSelfCost.Acc(0, selfT0); }
        }

        private void UpdateInner()
        {
            // Each timed section writes its own self-cost slot: 7 heartbeat, 0 ticks, 1 fill, 5
            // coverage, 6 censuses, 8 preload, 2 summary and replay, 3 zone tracker, 4 keepalive,
            // 9 mirror and report.
            long b0 = EbmSelfCost.UT();
            using (UpdateMarkers.Heartbeat.Auto())
                EbmTrace.Heartbeat();
            EbmSelfCost.U(7, b0);
            // The ticks keep running through the disable window, so the handback can finish while
            // the switch already reads off. Clearing the flag lets the next switch-off hand back
            // again.
            if (PluginEnabled.Value || Disabling)
            {
                _ticksHandedBack = false;
                long b1 = EbmSelfCost.UT();
                using (UpdateMarkers.RemoteItem.Auto())
                    RemoteItemZSyncSkip.Tick();
                using (UpdateMarkers.ShelterProbe.Auto())
                    ShelterProbe.Tick();
                using (UpdateMarkers.ShelterRain.Auto())
                    ShelterRain.Tick();
                using (UpdateMarkers.WetOverride.Auto())
                    WetOverride.Tick();
                using (UpdateMarkers.LightBudget.Auto())
                    LightBudget.Tick();
                EbmSelfCost.U(0, b1);
                long b2 = EbmSelfCost.UT();
                using (UpdateMarkers.FillTracker.Auto())
                    FillTracker.Tick();
                EbmSelfCost.U(1, b2);
                long b3 = EbmSelfCost.UT();
                using (UpdateMarkers.CoverageReach.Auto())
                    Indirect.Coverage.CoverageReach.Tick();
                EbmSelfCost.U(5, b3);
                long b4 = EbmSelfCost.UT();
                using (UpdateMarkers.Censuses.Auto())
                {
                    Indirect.CasterCensus.Tick();
                    Indirect.PhysicsCensus.Tick();
                    Indirect.EbmLodLevelCensus.Tick();
                    EbmHeapCensus.Tick();
                }
                EbmSelfCost.U(6, b4);
            }
            else
            {
                // The handback runs once per switch-off. WetOverride still follows every frame
                // while off.
                if (!_ticksHandedBack)
                {
                    _ticksHandedBack = true;
                    RemoteItemZSyncSkip.Reset();
                    ShelterRain.HandBack();
                    LightBudget.RestoreAll();
                    EasyBakeLog.Debug("[EBM] PluginEnabled off: rain hider, wet override, shelter probe, light budget and item skip stopped, their changes handed back");
                }
                using (UpdateMarkers.WhileOff.Auto())
                    WetOverride.FollowWhileOff();
            }
            long b1b = EbmSelfCost.UT();
            using (UpdateMarkers.PreloadKick.Auto())
            if (CachePersistEnabled.Value && ZNet.instance != s_preloadKickedFor)
            {
                long worldUid = MeshCacheStore.TryGetWorldUid();
                if (worldUid != 0)
                {
                    MeshCacheStore.KickPreload(worldUid);
                    // No valid file/index, or a superseded/cancelled preload, is not by itself
                    // a reason to keep replaying this construction-time probe every frame.
                    if (MeshCacheStore.PreloadKickedFor(worldUid))
                    {
                        s_preloadKickedFor = ZNet.instance;
                        EasyBakeLog.Debug($"[Cache] world id {worldUid:x16} seen: preload kicked, the per-frame world-id check stops until the next world");
                    }
                }
            }
            EbmSelfCost.U(8, b1b);
            long uT1 = EbmSelfCost.UT();
            using (UpdateMarkers.BakeSummary.Auto())
                BakeSummary.Update();
            using (UpdateMarkers.DamageReplay.Auto())
                DamageReplay.Update();
            EbmSelfCost.U(2, uT1);
            // When batching is inactive, only a disable in progress still drives the tracker.
            // Everything below needs batching.
            if (!BatchingActive())
            {
                if (Disabling)
                {
                    // The tracker's holds and handbacks keep running off so pending
                    // relocations finish; the patches lift once every object lands.
                    ZoneTracker.TickDisabling(Time.unscaledTime);
                    FinishDisableIfLanded();
                }
                return;
            }
            long probeT0 = Probe.Start();
            long profT0 = System.Diagnostics.Stopwatch.GetTimestamp();
            long uT0 = EbmSelfCost.UT();
            EbmSelfCost.ZtBegin();
            using (UpdateMarkers.ZoneTracker.Auto())
                ZoneTracker.Update();
            EbmSelfCost.ZtEnd(uT0);
            if (Disabling) FinishDisableIfLanded();
            EbmSelfCost.U(3, uT0);
            // The zone-tracking cost is passed on in raw stopwatch ticks.
            InstancedDraw.NoteZoneTracking(System.Diagnostics.Stopwatch.GetTimestamp() - profT0);
            Probe.Stop("EasyBake:zoneTrack", probeT0);
            // Keepalive is skipped in ring mode and until a local player exists.
            if (ZoneKeepaliveEnabled.Value && !EbmZones.Ring &&
                ZNet.instance != null && ZoneSystem.instance != null && Player.m_localPlayer != null)
            {
                Vector2s refZone = ZoneSystem.GetZone(
                    ZNet.instance.GetReferencePosition());
                int nearDistance = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
                long probeKeep = Probe.Start();
                long uKeep = EbmSelfCost.UT();
                using (UpdateMarkers.Keepalive.Auto())
                    ZoneKeepalive.Update(refZone, nearDistance);
                EbmSelfCost.U(4, uKeep);
                Probe.Stop("EasyBake:keepalive", probeKeep);
            }
            long uT2 = EbmSelfCost.UT();
            if (SectorMirrorEnabled.Value && ZNetScene.instance != null)
            {
                long profT1 = Probe.Start();
                using (UpdateMarkers.SectorMirror.Auto())
                    SectorInstanceMirror.MaybeRebuild(ZNetScene.instance);
                Probe.Stop("EasyBake:sectorMirror", profT1);
            }
            using (UpdateMarkers.ZSyncReport.Auto())
                StaticPieceZSyncSkip.MaybeReport();
            EbmSelfCost.U(9, uT2);
        }

        private static void LuMono()
        {
            if (s_luAllocOn)
                s_luMono = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();
        }

        /// <summary>
        /// This charges the time since the previous mark to one slot, both in the 30 s total and in
        /// the current frame, then moves the mark. Each slot therefore gets only its own span.
        /// </summary>
        private static void LuMark(int slot)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            s_luTicks[slot] += now - s_luT; s_luFrameTicks[slot] += now - s_luT; s_luT = now;
            if (s_luAllocOn)
            {
                long mono = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();
                long d = mono - s_luMono;
                // Only growth counts. A collection between marks shows as a drop and is ignored,
                // so the figure is approximate and covers the whole process, not just this slot.
                if (d > 0) s_luAlloc[slot] += d;
                s_luMono = mono;
            }
        }
        // Close the frame in progress: its slots form one candidate worst frame; the
        // 30 s window remembers that frame intact instead of reporting summed worst slots.
        private static void LuCloseFrame()
        {
            long sum = 0; int top = -1; long topTicks = -1;
            for (int i = 0; i < s_luFrameTicks.Length; i++)
            {
                sum += s_luFrameTicks[i];
                // Strict greater-than keeps the lowest slot index on ties.
                if (s_luFrameTicks[i] > topTicks) { topTicks = s_luFrameTicks[i]; top = i; }
                s_luFrameTicks[i] = 0;
            }
            if (sum > s_luWorstFrameTicks) { s_luWorstFrameTicks = sum; s_luWorstSlot = top; s_luWorstSlotTicks = topTicks; }
        }
        private static void LuReport()
        {
            float now = Time.unscaledTime;
            if (now < s_luReportAt) return;
            // The first call only arms the window. Whatever accumulated before it spans an unknown
            // time, so it is cleared rather than reported. A window with no frames is cleared the
            // same way.
            bool first = s_luReportAt == 0f;
            s_luReportAt = now + 30f;
            if (first || s_luFrames == 0)
            {
                System.Array.Clear(s_luTicks, 0, s_luTicks.Length);
                System.Array.Clear(s_luAlloc, 0, s_luAlloc.Length); s_luAllocSince = now; s_luFrames = 0;
                System.Array.Clear(ZoneTracker.DwSeg, 0, 5); ZoneTracker.DwSettled = 0;
                return;
            }
            // This divides by the frame count, so every figure is an average per frame. With a
            // 10,000,000 Hz stopwatch and 600 frames, a slot holding 6,000,000 ticks reads 1.000
            // ms/frame.
            double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency / s_luFrames;
            double total = 0;
            int[] order = new int[s_luTicks.Length];
            for (int i = 0; i < order.Length; i++) { order[i] = i; total += s_luTicks[i] * msPerTick; }
            System.Array.Sort(order, (a, b) => s_luTicks[b].CompareTo(s_luTicks[a]));
            var sb = new System.Text.StringBuilder($"[SelfCost] LateUpdate last 30 s ({s_luFrames} frames): {total:0.000} ms/frame; ");
            for (int k = 0; k < order.Length; k++)
            {
                double slot = s_luTicks[order[k]] * msPerTick;
                // The order is descending, so the top 8 slots always print. After that the list
                // stops at the first slot under 0.005 ms.
                if (k >= 8 && slot < 0.005) break;
                sb.Append(s_luNames[order[k]]).Append(' ').Append(slot.ToString("0.000")).Append(k + 1 < order.Length ? ", " : "");
            }
            // The settled fast path's four segments, in ms/frame, next to the full zone walk's
            // cost and its share of frames: proof that the settled walk stopped iterating the
            // static zones (indirect frames draw the whole zone set each frame and never settle).
            var d = ZoneTracker.DwSeg;
            sb.Append($"; DrawInstances split: begin {d[0] * msPerTick:0.000}, settled walk {d[1] * msPerTick:0.000}, full zone walk {d[2] * msPerTick:0.000}, indirect EndFrame (cull + draw) {d[3] * msPerTick:0.000}, rest {d[4] * msPerTick:0.000}; settled frames {ZoneTracker.DwSettled * 100.0 / s_luFrames:0}%");
            double worstMs = s_luWorstFrameTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            double worstSlotMs = s_luWorstSlotTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            sb.Append($"; worst frame {worstMs:0.0} ms (top slot {(s_luWorstSlot >= 0 ? s_luNames[s_luWorstSlot] : "-")} {worstSlotMs:0.0} ms)");
            // The worst frame is kept only for one window and starts fresh with the next.
            s_luWorstFrameTicks = 0; s_luWorstSlot = -1; s_luWorstSlotTicks = 0;
            if (s_luAllocOn)
            {
                // The elapsed time is floored at 1 s to avoid dividing by zero. A 30 s window
                // gives 0.5 minutes, so 10 MB of growth reads as 20 MB/min.
                float minutes = UnityEngine.Mathf.Max(1f, now - s_luAllocSince) / 60f;
                long total2 = 0;
                for (int i = 0; i < order.Length; i++) { order[i] = i; total2 += s_luAlloc[i]; }
                System.Array.Sort(order, (a, b) => s_luAlloc[b].CompareTo(s_luAlloc[a]));
                sb.Append($"; heap growth {total2 / 1048576f / minutes:0.00} MB/min (approx., process-wide while each slot ran):");
                // This lists at most five slots, and only those that grew.
                for (int k = 0; k < 5 && k < order.Length && s_luAlloc[order[k]] > 0; k++)
                    sb.Append(' ').Append(s_luNames[order[k]]).Append(' ').Append((s_luAlloc[order[k]] / 1048576f / minutes).ToString("0.00")).Append(',');
            }
            // Allocation totals are cleared even while sampling is off, so turning it on starts
            // from an empty window.
            System.Array.Clear(s_luAlloc, 0, s_luAlloc.Length); s_luAllocSince = now;
            // A total above one second per frame can only come from a bad timer, so the line is
            // replaced by a warning.
            if (total > 1000.0)
                EasyBakeLog.Warn($"[SelfCost] LateUpdate total {total:0} ms/frame is impossible: the timer is wrong, line not trusted ({s_luFrames} frames)");
            else EasyBakeLog.InfoFirst("SelfCost LateUpdate 30 s", sb.ToString().TrimEnd(',', ' '));
            System.Array.Clear(s_luTicks, 0, s_luTicks.Length); s_luFrames = 0;
            System.Array.Clear(d, 0, d.Length); ZoneTracker.DwSettled = 0;
        }
        private static readonly string[] s_luNames = { "LightCensus", "SkipCensus", "WaterHideBuried", "WaterTightBounds", "WaterOccl", "WaterSplit", "GpuFires", "StreamPacerWatch", "CacheSummary", "StandItemCull", "SignTextCull", "TerrainShader", "WaterShader", "ShaderOwnership", "FarTick", "StaticClusters", "CoverageRegistry", "CoveredFlush", "DrawInstances" };
        /// <summary>
        /// These arrays must stay as long as s_luNames, one entry per LuMark slot from 0 to 18.
        /// </summary>
        private static readonly long[] s_luTicks = new long[19], s_luFrameTicks = new long[19];
        private static int s_luWorstSlot = -1;
        private static readonly long[] s_luAlloc = new long[19];

        private void LateUpdate()
        {
            long selfT0 = EbmSelfCost.T();
            try { LateUpdateInner(); }
            finally { EbmSelfCost.Acc(1, selfT0); }
        }

        private void LateUpdateInner()
        {
            EbmTrace.HitchFrameTick();
            InvulnerableClassifier.CensusTick();
            // The previous frame is closed before this one is counted, so the first call only
            // closes an empty frame.
            LuCloseFrame(); s_luFrames++; s_luT = System.Diagnostics.Stopwatch.GetTimestamp();
            // Heap sampling only runs while debug logging is on, because reading the mono size at
            // every mark has a cost of its own.
            s_luAllocOn = EasyBakeLog.DebugOn(); LuMono();
            var lu = EbmPatchMarkers.Lu;
            using (lu[0].Auto()) EbmLightCensus.Tick(); LuMark(0);
            using (lu[1].Auto()) ZoneTracker.SkipCensusTick(); LuMark(1);
            using (lu[2].Auto()) WaterHideBuried.Tick(); LuMark(2);
            using (lu[3].Auto()) WaterTightBounds.Tick(); LuMark(3);
            using (lu[4].Auto()) EbmIndirect.WaterOcclTick(); LuMark(4);
            using (lu[5].Auto()) WaterSplit.Tick(); LuMark(5);
            using (lu[6].Auto()) GpuFires.Tick(); LuMark(6);
            // Pacer health runs every frame (a host paused for seconds mid-session is
            // a host performance symptom, not an EBM defect).
            using (lu[7].Auto()) EasyBake.StreamPacer.Watch(); LuMark(7);
            using (lu[8].Auto()) MeshCacheStore.SummaryTick(); LuMark(8);
            using (lu[9].Auto()) StandItemCull.Tick(); LuMark(9);
            using (lu[10].Auto()) SignTextCull.Tick(); LuMark(10);
            using (lu[11].Auto()) EbmTerrainShader.Tick(); LuMark(11);
            using (lu[12].Auto()) { EbmWater.Tick(); EbmWaterFarRing.Tick(EbmWater.Active); EbmFatWaterLook.Tick(); EbmFtsGlobals.Tick(); EbmMist.Tick(); } LuMark(12);
            using (lu[13].Auto()) EbmApi.RecheckShaderOwnership("1 s check", false); LuMark(13);
            using (lu[14].Auto()) ZoneTracker.FarTick(); LuMark(14);
            using (lu[15].Auto()) Indirect.Coverage.StaticClusters.Tick(); LuMark(15);
            using (lu[16].Auto()) Indirect.Coverage.CoverageRegistry.Tick(); LuMark(16);
            using (lu[17].Auto()) Indirect.Coverage.CoveredObject.FlushPending(); LuMark(17);
            // Markers 19 and 21 only profile. They get no LuMark, so their time falls outside the
            // 19 accounted slots.
            using (lu[19].Auto()) ArrivalTimeline.Tick();
            if (!BatchingActive())
            {
                using (lu[21].Auto()) LuReport();
                return;
            }
            bool tr = EbmTrace.Hot;
            if (tr) EbmTrace.Step("draw instances begin", UnityEngine.Time.frameCount, null);
            // The clock and heap baseline restart here, so the time spent in ArrivalTimeline is
            // not charged to the DrawInstances slot.
            s_luT = System.Diagnostics.Stopwatch.GetTimestamp(); LuMono();
            using (lu[18].Auto()) ZoneTracker.DrawInstances();
            LuMark(18);
            if (tr) EbmTrace.Step("draw instances end", UnityEngine.Time.frameCount, null);
            using (lu[21].Auto()) LuReport();
        }

        public static bool BatchingActive()
        {
            if (!PluginEnabled.Value) return false;
            if (!BatchingEnabled.Value) return false;
            if (BatchingRunOnServer.Value) return true;
            // With no ZNet yet, batching counts as active. A dedicated server stays off unless
            // BatchingRunOnServer is set.
            return ZNet.instance == null || !ZNet.instance.IsDedicated();
        }
    }
}
