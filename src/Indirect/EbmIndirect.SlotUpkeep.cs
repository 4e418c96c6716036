/*
 * Keeps the indirect renderer's parallel per-instance slot arrays right-sized and reports on them.
 * PhaseBegin and PhaseEnd bracket each frame's main-thread timing, and every 30 s PhaseEnd writes
 * one long log line that ends with a merge census. PresizeTick runs a compaction step, then the
 * trim check, then the per-world presize record. Compaction moves live instances down out of the
 * top of the slot range; trim shrinks the arrays once they stay under a quarter used; presize
 * reads and writes a small text file so a world opens at the sizes it reached before. Compaction
 * is a multi-frame pass that ends as soon as the slot-mutation or group re-sync counters move. The
 * sky-depth part binds its options and caches one shader and one mask material per source
 * material.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BelriNia.EasyBake.Far;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect
{
    internal static partial class EbmIndirect
    {
        /// <summary>
        /// Counts the non-empty batches and how many distinct (mesh, submesh, material, layer,
        /// rendering layer mask, receive shadows, shadows) keys they hold; the count of the key
        /// collection is taken as that distinct number. The shared collection is cleared before and
        /// after, so it holds nothing between calls. Example: 12 batches over 3 keys give N/K 4.00;
        /// with no keys the ratio prints 0 instead of dividing by zero.
        /// </summary>
        private static string MergeCensus()
        {
            s_mergeKeys.Clear();
            int batches = 0;
            foreach (Batch b in s_batches)
                if (b != null && b.Count > 0)
                {
                    batches++;
                    s_mergeKeys.Add((b.Mesh, b.SubMesh, b.Material, b.Layer, b.RenderingLayerMask, b.ReceiveShadows, b.Shadows));
                }
            int distinct = s_mergeKeys.Count;
            s_mergeKeys.Clear();
            return $"Merge census: batches {batches}, distinct merge keys {distinct} (N/K {(distinct > 0 ? (double)batches / distinct : 0):0.00}; a merge could at best turn {batches} batch draws into {distinct})";
        }

        /// <summary>
        /// Arms phase accounting for this frame; the split stats follow debug logging or the render
        /// census.
        /// </summary>
        private static void PhaseBegin()
        {
            s_phOn = true;
            IndirectStats.SplitOn = EasyBakeLog.DebugOn() || EbmRenderCensus.On;
        }

        private static void PhaseEnd()
        {
            // Without a PhaseBegin there is nothing to account for this frame.
            if (!s_phOn) return;
            // The frame total sums slots 0 to 3 plus Cull, Draw and Upload only; any other phase
            // slots stay out of the worst-frame choice.
            long total = s_phFrame[0] + s_phFrame[1] + s_phFrame[2] + s_phFrame[3]
                       + s_phFrame[(int)Ph.Cull] + s_phFrame[(int)Ph.Draw] + s_phFrame[(int)Ph.Upload];
            // The frame with the largest total keeps a full copy of its per-phase ticks for the
            // report.
            if (total > s_worstFrameTicks)
            {
                s_worstFrameTicks = total;
                Array.Copy(s_phFrame, s_phWorstFrame, (int)Ph.Count);
            }
            // Per-frame ticks fold into the window sums and are zeroed, so s_phFrame always holds
            // the current frame alone.
            for (int i = 0; i < (int)Ph.Count; i++) { s_ph[i] += s_phFrame[i]; s_phFrame[i] = 0L; }
            s_phFrames++;
            SyncTimerFrameEnd();
            // Between reports only accumulation happens; the report comes at most once per 30 s of
            // unscaled time.
            if (Time.unscaledTime < s_phNextLog) return;
            s_phNextLog = Time.unscaledTime + 30f;
            // Ticks to milliseconds: at a Frequency of 10,000,000 one tick is 0.0001 ms.
            double ms = 1000.0 / Stopwatch.Frequency;
            var sb = new System.Text.StringBuilder(MaxNamedInstances);
            sb.Append("[Indirect] main-thread phases, ms a frame over ").Append(s_phFrames).Append(" frames:");
            for (int i = 0; i < (int)Ph.Count; i++)
            {
                // When cells are fused, the Cells slot times the whole fused pass and is labelled
                // as such.
                string label = (i == (int)Ph.Cells && s_cellsFused)
                    ? "cells (fused: camera+sun+cascades+lights+faces)" : PhName[i];
                // Average per frame over the window; Max(1, …) guards a window with no frames.
                sb.Append(' ').Append(label).Append(' ').Append((s_ph[i] * ms / Mathf.Max(1, s_phFrames)).ToString("0.000")).Append(';');
            }
            sb.Append(" (cull and draw include their own cells / record rows; other cameras run in their pre-cull, outside [Draw])");
            // The worst phase starts at slot 0 and the scan from slot 1 skips Cull and Draw, which
            // are printed on their own.
            int worst = 0;
            for (int i = 1; i < (int)Ph.Count; i++)
                if (i != (int)Ph.Cull && i != (int)Ph.Draw && s_phWorstFrame[i] > s_phWorstFrame[worst]) worst = i;
            sb.Append($". Worst frame {s_worstFrameTicks * ms:0.00} ms, most in '{PhName[worst]}' {s_phWorstFrame[worst] * ms:0.00} ms (cull {s_phWorstFrame[(int)Ph.Cull] * ms:0.00}, draw {s_phWorstFrame[(int)Ph.Draw] * ms:0.00}, sync {s_phWorstFrame[(int)Ph.Upload] * ms:0.00})");
            int recorded = 0;
            // Sums every cascade's recorded count, or stays 0 while the count array is
            // unallocated.
            if (s_recCount != null) for (int i = 0; i < s_recCount.Length; i++) recorded += s_recCount[i];
            sb.Append($". Draws a frame: camera {(double)s_phCamDraws / (Math.Max(1, s_phFrames)):0}, sun shadows-only {(double)s_phShadowDraws / (Math.Max(1, s_phFrames)):0}; recorded in the cascade buffers now {recorded} over {s_cascadeCount} cascades, shadowDistance {QualitySettings.shadowDistance:0}");
            // Draw counters cover one window; they restart after being printed.
            s_phCamDraws = s_phShadowDraws = 0L;
            sb.Append($". Slot capacity {s_inst.Length} ({s_trims} trim(s), {s_trimFreedBytes >> 20} MB freed; IndirectSlotTrim)");
            sb.Append($"; {s_compactions} slot compaction(s), {s_compactMoved} instance(s) moved down (IndirectSlotCompact)");
            // The skipped-cell total is printed as a per-frame average.
            sb.Append($". Instances {s_live} live in {s_high} slots, {s_addsWindow} added / {s_removesWindow} removed this window, {s_batches.Count} batches, {s_cells.CellCount} cells, {s_gpuGrows} GPU buffer growth(s), {s_cells._skipped / Mathf.Max(1, s_phFrames)} cell entries skipped as already marked a frame, {s_cellReused} of {s_phFrames} frame(s) reused the last cell verdict");
            if (BelriNiaPlugin.IndirectCellReusePerCell != null && BelriNiaPlugin.IndirectCellReusePerCell.Value)
                sb.Append(CellReusePerCellLine());
            sb.Append($". Light-shadow scans skipped (IndirectLocalDirtyScan" + (BelriNiaPlugin.IndirectLocalDirtyScanRelaxed != null && BelriNiaPlugin.IndirectLocalDirtyScanRelaxed.Value ? " + Relaxed" : "") + $") {s_dirtySkips}, proofs {s_dirtyProofs}, proofs failed {s_dirtyProofFails}");
            var why = new System.Text.StringBuilder();
            // Ten refusal counters, named through DsName; only the non-zero ones are listed, then
            // all ten and the skip count restart.
            for (int d = 0; d < 10; d++)
                if (s_dsRefused[d] > 0) { if (why.Length > 0) why.Append(", "); why.Append(DsName[d]).Append(' ').Append(s_dsRefused[d]); }
            if (why.Length > 0) sb.Append("; not skipped because: ").Append(why);
            Array.Clear(s_dsRefused, 0, 10);
            s_dirtySkips = 0L;
            sb.Append(". ").Append(MergeCensus());
            EasyBakeLog.InfoFirst("Indirect phases 30 s", sb.ToString());
            // Window sums, the worst frame and the per-window counts restart, so the next line
            // covers only the next 30 s.
            for (int i = 0; i < (int)Ph.Count; i++) { s_ph[i] = 0L; s_phWorstFrame[i] = 0L; }
            s_worstFrameTicks = 0L;
            s_cells._skipped = 0L; s_cellReused = 0L; s_phFrames = 0; s_addsWindow = 0; s_removesWindow = 0;
        }

        // ---- Presize: the buffers start at the last world's working size ----

        private static bool PresizeOn => BelriNiaPlugin.IndirectPresize != null && BelriNiaPlugin.IndirectPresize.Value;

        /// <summary>
        /// Both switches read false while their config entry is unbound.
        /// </summary>
        private static bool SlotTrimOn => BelriNiaPlugin.IndirectSlotTrim != null && BelriNiaPlugin.IndirectSlotTrim.Value;

        /// <summary>
        /// The presize value to save: the higher of this visit's peak resident count and half the peak
        /// the last one reached.
        /// </summary>
        private static int PeakToSave => Mathf.Max(s_peakHigh, s_peakLoaded / 2);

        /// <summary>
        ///   Per-frame watch on the instance slots and the presize record's peak. Runs from
        ///   <see cref="PresizeTick" />; the trim acts only when IndirectSlotTrim is on.
        /// </summary>
        private static void SlotTrimTick()
        {
            // The visit's peak high mark is kept even with the trim off, so the value to save
            // stays current.
            if (s_high > s_peakHigh) s_peakHigh = s_high;
            if (!SlotTrimOn)
            {
                // Turning the trim off drops any running hold, so turning it on again starts a
                // fresh one.
                s_trimSince = -1f;
                return;
            }
            // The record needs rewriting whenever the value to save differs from the one last
            // written.
            if (PeakToSave != s_peakSaved) s_presizeDirty = true;
            // No trim while a compaction pass is in flight; the hold restarts once the pass has
            // ended.
            if (CompactInFlight) { s_trimSince = -1f; return; }
            int cap = s_inst.Length;
            // A trim needs capacity above 4096, the high mark under a quarter of capacity, and no
            // staged sync; any miss restarts the hold. The long product avoids int overflow.
            // Example: cap 65536 with high 16383 gives 65532 and qualifies; high 16384 gives 65536
            // and does not.
            if (cap <= 4096 || s_high * 4L >= cap || s_stagedCount > 0 || s_stageList.Count > 0)
            {
                s_trimSince = -1f;
                return;
            }
            float now = Time.unscaledTime;
            // The first qualifying frame starts the clock; the trim needs TrimHoldSeconds of
            // qualifying frames with no miss between them.
            if (s_trimSince < 0f) { s_trimSince = now; return; }
            if (now - s_trimSince < TrimHoldSeconds) return;
            s_trimSince = -1f;
            // Target is the next power of two at or above twice the high mark, never below 4096.
            // Example: high 10000 gives 20000, then 32768, so a 65536-slot capacity halves.
            int target = Mathf.Max(4096, Mathf.NextPowerOfTwo(Mathf.Max(1, s_high * 2)));
            // A capacity that is not a power of two can already be at or under the rounded target;
            // nothing shrinks then.
            if (target >= cap) return;
            // The four parallel arrays and the looks storage shrink together; Array.Resize keeps
            // the first target entries, which hold every slot below the high mark because target
            // is at least twice it.
            Array.Resize(ref s_inst, target);
            Array.Resize(ref s_instBatch, target);
            Array.Resize(ref s_instPos, target);
            Array.Resize(ref s_instLod, target);
            IndirectLooks.TrimCapacity(target);
            // Only the dirty hint can be out of range after the trim; clip it.
            if (s_dirtyMax >= target) s_dirtyMax = target - 1;
            // These flags ask for the instance buffers and their bindings to be rebuilt at the new
            // size, as the log line reports.
            s_trimRemake = true;
            s_bindingsDirty = true;
            s_trims++;
            // Freed memory is reckoned at 144 bytes a slot: 65536 to 32768 frees 4,718,592 bytes,
            // shown as 4 MB after the shift by 20.
            s_trimFreedBytes += (cap - target) * 144L;
            string msg = $"[Indirect] slot arrays trimmed: {cap} -> {target} slots of capacity ({s_high} in use, {s_live} live) after {TrimHoldSeconds:0} s under a quarter used; {((cap - target) * 144L) >> 20} MB of managed arrays freed, the instance buffers are re-made at {target}";
            // The first trim is reported at Info, later ones only at Debug.
            if (!s_trimSaid)
            {
                s_trimSaid = true;
                EasyBakeLog.Info(msg);
            }
            else EasyBakeLog.Debug(msg);
        }

        /// <summary>
        /// Compaction runs before the trim check so that a pass begun this frame already holds the
        /// trim back. With presize on, the record is applied once per world, the capacity
        /// high-water mark is raised, and a dirty record is saved at most every 30 s.
        /// </summary>
        private static void PresizeTick()
        {
            SlotCompactTick();
            SlotTrimTick();
            if (!PresizeOn) return;
            // ApplyPresize returns without setting the applied flag until a world exists, so it is
            // tried again every tick until then.
            if (!s_presizeApplied) ApplyPresize();
            if (s_inst.Length > s_hwSlots) { s_hwSlots = s_inst.Length; s_presizeDirty = true; }
            if (s_presizeDirty && Time.unscaledTime >= s_presizeNextSave)
            {
                s_presizeNextSave = Time.unscaledTime + 30f;
                SavePresize();
            }
        }

        private static void ApplyPresize()
        {
            World world = ZNet.World;
            if (world == null) return;
            // Set before reading, so a missing or bad record is not re-read every frame.
            s_presizeApplied = true;
            try
            {
                string worldName = string.IsNullOrEmpty(world.m_name) ? "world" : world.m_name;
                // The file key is the sanitized world name plus its uid, so two worlds with one
                // name keep separate records; invariant culture keeps the digits stable.
                string key = FarCache.Safe(worldName) + "_" + world.m_uid.ToString(CultureInfo.InvariantCulture);
                string dir = Path.Combine(FarCache.Root, "indirect-presize");
                // The path is kept even when no file exists yet, so SavePresize can write the
                // first record.
                s_presizeFile = Path.Combine(dir, key + ".txt");
                if (!File.Exists(s_presizeFile))
                {
                    EasyBakeLog.Info("[Indirect] presize: no record for this world yet; buffers grow as before and the sizes are remembered for next time");
                    return;
                }
                string[] f = File.ReadAllText(s_presizeFile).Trim().Split(' ');
                // A record is "slots batches stride" with an optional fourth word; fewer or more
                // words, non-numbers or values at or below zero leave the arrays to grow as
                // normal.
                if ((f.Length != 3 && f.Length != 4) || !int.TryParse(f[0], out int slots) || !int.TryParse(f[1], out int batches) || !int.TryParse(f[2], out int stride) || slots <= 0 || batches <= 0 || stride <= 0)
                {
                    EasyBakeLog.Debug("[Indirect] presize: the record is unreadable, ignored");
                    return;
                }
                // The fourth word marks a record whose first word is the peak the slot trim reached
                // (IndirectSlotTrim): this world then opens at one and a half times it.
                bool liveRecord = f.Length == 4 && f[3] == "live";
                // Remembered for the slot trim: a live record is the peak itself, an older one twice it.
                s_peakLoaded = liveRecord ? slots : slots / 2;
                // A live peak opens at one and a half times itself, at least 4096. Example: 20000
                // becomes 30000, and the rounding below makes it 32768; an older record of 20000
                // rounds straight to 32768.
                if (liveRecord) slots = Mathf.Max(4096, slots + slots / 2);
                // The slot count is capped at PresizeMaxSlots before being rounded up to a power
                // of two.
                slots = Mathf.NextPowerOfTwo(Mathf.Min(slots, PresizeMaxSlots));
                // Batch rows are capped at 8192 and the stride at PresizeMaxStride.
                s_presizeBatches = Mathf.Min(batches, 8192);
                s_presizeStride = Mathf.Min(stride, PresizeMaxStride);
                // The high-water marks start from the applied sizes, so a later save never writes
                // batch or stride words below them.
                s_hwSlots = slots; s_hwBatches = s_presizeBatches; s_hwStride = s_presizeStride;
                // Presize only grows the arrays; larger ones already in place are kept.
                if (slots > s_inst.Length)
                {
                    Array.Resize(ref s_inst, slots);
                    Array.Resize(ref s_instBatch, slots);
                    Array.Resize(ref s_instPos, slots);
                    Array.Resize(ref s_instLod, slots);
                    IndirectLooks.EnsureCapacity(slots);
                    s_bindingsDirty = true;
                }
                EasyBakeLog.Info($"[Indirect] presize: this world's last sizes used: {slots} instance slots, {s_presizeBatches} batch rows, visible stride {s_presizeStride}");
            }
            catch (Exception e)
            {
                // After any failure the presize batch and stride read as 0; the applied flag stays
                // set, so nothing is retried this world.
                s_presizeBatches = s_presizeStride = 0;
                EasyBakeLog.Debug("[Indirect] presize: not used: " + e.Message);
            }
        }

        /// <summary>
        ///   Notes the batch rows and visible stride a GPU layout was just (re)made at, for the record;
        ///   only high-water values are kept.
        /// </summary>
        private static void NotePresizeLayout(int cap, int stride)
        {
            // Only rises in batch rows or stride mark the record dirty; smaller layouts change
            // nothing.
            if (!PresizeOn) return;
            if (cap > s_hwBatches) { s_hwBatches = cap; s_presizeDirty = true; }
            if (stride > s_hwStride) { s_hwStride = stride; s_presizeDirty = true; }
        }

        private static void SavePresize()
        {
            // No path means no world record was set up; nothing to write.
            if (s_presizeFile == null) return;
            // The flag clears before the write, so a failed save is not retried until something
            // marks the record dirty again.
            s_presizeDirty = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s_presizeFile));
                // Writing to a temporary file and then replacing or moving it swaps the record
                // whole, so a reader finds either the old text or the new.
                string tmp = s_presizeFile + ".tmp";
                // Remembering what was saved stops SlotTrimTick from marking the record dirty
                // again for an unchanged peak.
                if (SlotTrimOn) s_peakSaved = PeakToSave;
                // With the trim on the record is "peak batches stride live", the peak at least 1;
                // otherwise it is the slot-capacity high-water mark and no fourth word. Example: a
                // peak of 12000 saves "12000 … live" and next time opens at 18000, rounded to
                // 32768.
                File.WriteAllText(tmp, SlotTrimOn ? Mathf.Max(1, PeakToSave) + " " + s_hwBatches + " " + s_hwStride + " live" : s_hwSlots + " " + s_hwBatches + " " + s_hwStride);
                if (File.Exists(s_presizeFile)) File.Replace(tmp, s_presizeFile, null);
                else File.Move(tmp, s_presizeFile);
            }
            catch (Exception e) { EasyBakeLog.Debug("[Indirect] presize: not saved: " + e.Message); }
        }

        /// <summary>
        ///   Ends a world: a pending presize record is saved, then the record, the high-water sizes and
        ///   the trim state are forgotten.
        /// </summary>
        private static void PresizeReset()
        {
            // A pending record is written while its path is still known, before everything is
            // forgotten.
            if (s_presizeDirty) SavePresize();
            s_presizeApplied = false;
            s_presizeDirty = false;
            s_presizeFile = null;
            s_hwSlots = s_hwBatches = s_hwStride = s_presizeStride = s_presizeBatches = 0;
            s_peakHigh = s_peakSaved = s_peakLoaded = 0;
            s_trimSince = -1f;
            s_trimRemake = false;
            s_trims = 0;
            s_trimFreedBytes = 0L;
        }

        // ===========================================================================================
        // Slot-array compaction. With IndirectSlotCompact on, quiet ticks move live instances from the
        // top of the slot range down into holes below it, so the high mark follows the live count back
        // down. A pass first records every slot's owner (group, flat index, lane and lane index), then
        // moves instances a budgeted slice per frame; anything that changes the slots ends the pass.
        // ---------------------------------------------------------------------------------------

        private static bool SlotCompactOn => BelriNiaPlugin.IndirectSlotCompact != null && BelriNiaPlugin.IndirectSlotCompact.Value;

        /// <summary>
        /// State 1 builds the slot owner map, state 2 moves instances; 0 means no pass.
        /// </summary>
        internal static bool CompactInFlight => s_cpState != 0;

        /// <summary>
        /// A running pass takes this tick's step. With the key off, the quiet tracking and the
        /// back-off are dropped so turning it on starts from scratch.
        /// </summary>
        private static void SlotCompactTick()
        {
            if (s_cpState != 0) { CompactStep(); return; }
            if (!SlotCompactOn) { s_compactSeenMut = -1; s_compactBackoff = 0f; s_compactNotBefore = 0f; return; }
            // The overhang the gate measures: slots above the live count are what a pass can cure.
            int overhang = s_high - s_live;
            // A pass needs at least 4096 slots over the live count and at least an eighth of the
            // live count, and some slot change since the last full run. Example: 40000 live with
            // high 46000 gives 6000, over both 4096 and 5000; high 44500 gives 4500 and does not
            // qualify.
            if (overhang < 4096 || overhang < s_live / 8
                || s_slotMutations == s_compactDoneMut) return;
            // Every slot change restarts the 10-s quiet clock; a pass begins only after 10 s with
            // no changes and no staged sync, past any back-off, with sparse upload on.
            if (s_slotMutations != s_compactSeenMut)
            { s_compactSeenMut = s_slotMutations; s_compactQuietSince = Time.unscaledTime; return; }
            if (s_stagedCount > 0 || s_stageList.Count > 0) return;
            if (Time.unscaledTime - s_compactQuietSince < 10f) return;
            if (Time.unscaledTime < s_compactNotBefore) return;
            if (!SparseOn) return;
            // Depth culling blocks every pass; the reason is logged once.
            if (DepthCullWanted)
            {
                if (!s_compactSaidDepth)
                {
                    s_compactSaidDepth = true;
                    EasyBakeLog.Info("[Indirect] IndirectSlotCompact: not run while IndirectDepthCull is on (its per-slot GPU state does not move with the slots)");
                }
                return;
            }
            CompactBegin();
        }

        /// <summary>
        /// Snapshots the slot-mutation and list-rebuild counters and the high mark, so CompactStep
        /// can tell when anything changed. Groups are copied into a list so that an owner index
        /// stays fixed for the whole pass.
        /// </summary>
        private static void CompactBegin()
        {
            long t0 = Stopwatch.GetTimestamp();
            int high = s_high;
            s_cpState = 1;
            s_cpMut = s_slotMutations;
            s_cpLists = s_slotListRebuilds;
            s_cpGroupAt = 0;
            s_cpHigh0 = high;
            s_cpMovedNow = 0; s_cpOrphans = 0; s_cpTwice = 0; s_cpMismatch = 0; s_cpHandles = 0;
            s_cpOrphanNote = "";
            s_cpGroups.Clear();
            foreach (KeyValuePair<ZoneInstanceGroup, GroupSlots> kv in s_groups) s_cpGroups.Add(kv.Value);
            // Work arrays sized to this pass; only the slots below the high mark are read and cleared
            if (s_cpOwner.Length < high)
            {
                // Work arrays grow to a power of two at or above the high mark; s_cpK and s_cpLk
                // are not cleared, as they are read only where an owner or lane was written.
                int n = Mathf.NextPowerOfTwo(high);
                s_cpOwner = new int[n]; s_cpK = new int[n]; s_cpLane = new int[n]; s_cpLk = new int[n];
            }
            for (int i = 0; i < high; i++)
            {
                // -1 means no owner and no lane for the slot.
                s_cpOwner[i] = -1; s_cpLane[i] = -1;
            }
            long e = Stopwatch.GetTimestamp() - t0;
            // Timing for the pass report starts with this frame's setup.
            s_cpTicks = e; s_cpFrames = 1; s_cpWorstTicks = e;
        }

        private static void CompactStep()
        {
            // Anything that changes the slots or their owners ends the pass
            string stop = !SlotCompactOn ? "the key went off"
                : s_slotMutations != s_cpMut ? "a slot was handed out or freed"
                : s_slotListRebuilds != s_cpLists ? "a group was re-synced"
                : s_stagedCount > 0 || s_stageList.Count > 0 ? "a staged sync began"
                : DepthCullWanted ? "IndirectDepthCull went on"
                : !SparseOn ? "IndirectSparseUpload went off"
                : s_high > s_cpHigh0 ? "the slot range grew"
                : null;
            if (stop != null)
            {
                // Work done before the stop is kept; only a re-synced group backs the next try off.
                CompactEnd(stop, backOff: SlotCompactOn && s_slotMutations == s_cpMut && s_slotListRebuilds != s_cpLists);
                return;
            }
            long tStep = Stopwatch.GetTimestamp();
            // A 0.5-ms budget per frame: 5000 ticks at a Frequency of 10,000,000.
            long tBudget = (long)(0.5 * Stopwatch.Frequency / 1000.0);
            bool done = false;
            // State 1 files owners one whole group at a time.
            if (s_cpState == 1)
            {
                int high = s_cpHigh0;
                while (s_cpGroupAt < s_cpGroups.Count)
                {
                    GroupSlots g = s_cpGroups[s_cpGroupAt];
                    // Lane rows first
                    List<Lane> lanes = g.Lanes;
                    for (int j = 0; j < lanes.Count; j++)
                    {
                        List<int> idx = lanes[j].Slots;
                        for (int k = 0; k < idx.Count; k++)
                        {
                            int sl = idx[k];
                            // Only slots below the pass's starting high mark are mapped or moved.
                            if (sl >= 0 && sl < high)
                            {
                                s_cpLane[sl] = j;
                                s_cpLk[sl] = k;
                            }
                        }
                    }
                    // Then the flat list; two filings of one slot is an ownership overlap
                    List<int> all = g.Slots;
                    for (int k = 0; k < all.Count; k++)
                    {
                        int sl = all[k];
                        if (sl < 0 || sl >= high) continue;
                        // A slot filed twice is marked CpTwice, counted once however many more
                        // filings it gets, and never moved.
                        if (s_cpOwner[sl] != -1) { if (s_cpOwner[sl] != CpTwice) s_cpTwice++; s_cpOwner[sl] = CpTwice; }
                        else { s_cpOwner[sl] = s_cpGroupAt; s_cpK[sl] = k; }
                    }
                    s_cpGroupAt++;
                    // Budget check between groups
                    if (Stopwatch.GetTimestamp() - tStep >= tBudget) break;
                }
                if (s_cpGroupAt >= s_cpGroups.Count)
                {
                    // Slots held by handles get their owners here; any owner value other than -1
                    // or CpTwice that is below zero is turned back into a handle id as -(g + 2) at
                    // the move.
                    s_cpHandles = IndirectBatches.FillOwners(s_cpOwner, high, -1, CpTwice, ref s_cpTwice);
                    CountOrphans(high);
                    s_cpState = 2;
                    s_cpLo = 0;
                    // Moving uses two cursors, one climbing from the bottom and one falling from
                    // the top of the mapped range.
                    s_cpHi = high - 1;
                }
            }
            else
            {
                //   s_cpLo: advance past live slots to the next hole
                //   s_cpHi: retreat past holes and past live slots with no owner or claimed twice
                int lo = s_cpLo;
                int hi = s_cpHi;
                int slice = 0;
                while (true)
                {
                    while (lo < hi && s_instBatch[lo] != 0) lo++;
                    while (hi > lo && (s_instBatch[hi] == 0 || s_cpOwner[hi] == -1 || s_cpOwner[hi] == CpTwice)) hi--;
                    // When the cursors meet no hole remains below a movable instance. Example:
                    // slots [A, hole, B, hole, C]: C moves to 1, then lo climbs to 3 and hi falls
                    // to 2, the pass ends and the high mark trims to 3.
                    if (lo >= hi) { done = true; break; }
                    int g = s_cpOwner[hi];
                    if (g >= 0)
                    {
                        GroupSlots gs = s_cpGroups[g];
                        // The filed indexes are rechecked against the group's live lists; a group
                        // slot must still appear at both its flat index and its lane index.
                        int ka = s_cpK[hi], la = s_cpLane[hi], lk = s_cpLk[hi];
                        bool laneOwns = la >= 0 && la < gs.Lanes.Count && lk < gs.Lanes[la].Slots.Count
                            && gs.Lanes[la].Slots[lk] == hi;
                        if (ka >= gs.Slots.Count || gs.Slots[ka] != hi || !laneOwns)
                        {
                            // A stale filing is pinned like a double claim and counted as a
                            // mismatch; the loop looks for the next candidate.
                            s_cpOwner[hi] = CpTwice; s_cpMismatch++;
                            continue;
                        }
                        // Both lists now point at the lower slot, and the filing moves with it so
                        // a later check still matches.
                        gs.Slots[ka] = lo; gs.Lanes[la].Slots[lk] = lo;
                        s_cpK[lo] = ka; s_cpLane[lo] = la; s_cpLk[lo] = lk;
                    }
                    else if (!IndirectBatches.MoveId(-(g + 2), hi, lo))
                    {
                        s_cpOwner[hi] = CpTwice; s_cpMismatch++;
                        continue;
                    }
                    // Ownership moves down, then the four arrays copy down and the top slot is
                    // cleared; its batch id of 0 marks it as a hole.
                    s_cpOwner[lo] = g;
                    s_cpOwner[hi] = -1;
                    s_cpLane[hi] = -1;
                    s_inst[lo] = s_inst[hi]; s_instBatch[lo] = s_instBatch[hi];
                    s_instPos[lo] = s_instPos[hi]; s_instLod[lo] = s_instLod[hi];
                    s_inst[hi] = default; s_instBatch[hi] = 0; s_instPos[hi] = Vector3.zero; s_instLod[hi] = Vector4.zero;
                    // The moved instance's two looks move with it
                    IndirectLooks.MoveSlot(hi, lo);
                    // Both slots are marked dirty so the uploads carry the new contents and the
                    // emptied slot.
                    MarkDirty(lo);
                    MarkDirty(hi);
                    // The emptied top slot goes back on the free stack.
                    s_free.Push(hi);
                    s_cpMovedNow++;
                    s_compactMoveStamp++;
                    // Time is read once every RxRes moves rather than after each one.
                    if (++slice >= RxRes)
                    {
                        slice = 0;
                        if (Stopwatch.GetTimestamp() - tStep >= tBudget) break;
                    }
                }
                // The cursors are kept so the next frame resumes where this one stopped.
                s_cpLo = lo;
                s_cpHi = hi;
                // Keep the range trimmed on every pass
                while (s_high > 0 && s_instBatch[s_high - 1] == 0 && !IsStaged(s_high - 1)) s_high--;
            }
            long et = Stopwatch.GetTimestamp() - tStep;
            s_cpTicks += et; s_cpFrames++;
            if (et > s_cpWorstTicks) s_cpWorstTicks = et;
            // Only a pass whose cursors met counts as finished.
            if (done) CompactEnd(null, backOff: false);
        }

        // Live instances with no owner at all (instBatch set, owner none): never moved. Counted with
        // a tally of the first few batches they belong to.
        private static void CountOrphans(int high)
        {
            // Batch ids 1..nb index the tally and map to s_batches[id - 1]; 0 is no batch.
            int nb = s_batches.Count;
            int n = 0, meshes = 0;
            if (s_cpPerBatch.Length < nb + 1) s_cpPerBatch = new int[Mathf.NextPowerOfTwo(nb + 1)];
            int[] per = s_cpPerBatch;
            Array.Clear(per, 0, nb + 1);
            for (int i = 0; i < high; i++)
            {
                uint b = s_instBatch[i];
                // Live slots left with owner -1 are orphans; an id outside 1..nb is counted in the
                // total but not in the tally.
                if (b == 0 || s_cpOwner[i] != -1) continue;
                n++;
                if (b >= 1 && b <= (uint)nb && per[(int)b]++ == 0) meshes++;
            }
            s_cpOrphans = n;
            if (n == 0) return;
            var sb = new System.Text.StringBuilder();
            int shown = 0;
            // At most six batches are named, in id order. Example: orphans in two batches of 2 and
            // 5 read "in 2 batch(es): meshA x2, meshB x5".
            for (int b = 1; b <= nb && shown < 6; b++)
                if (per[b] != 0)
                {
                    Batch bt = s_batches[b - 1];
                    sb.Append(shown == 0 ? "" : ", ").Append(bt.Mesh != null ? bt.Mesh.name : "(no mesh)").Append(" x").Append(per[b]);
                    shown++;
                }
            s_cpOrphanNote = $" in {meshes} batch(es): {sb}{(meshes > shown ? ", ..." : "")}";
        }

        private static void CompactEnd(string why, bool backOff)
        {
            // Passes ended early keep their work arrays; only a finished run drops them.
            s_cpState = 0;
            s_cpGroups.Clear();
            // The work arrays are instance-sized; a finished run releases them
            if (why == null) { s_cpOwner = s_cpK = s_cpLane = s_cpLk = s_cpEmpty; }
            if (why == null) { s_compactBackoff = 0f; s_compactNotBefore = 0f; }
            else if (backOff)
            {
                // The wait doubles through a streak of early stops; a full run resets it
                s_compactBackoff = s_compactBackoff <= 0f ? 20f : Mathf.Min(s_compactBackoff * 2f, CompactBackoffMaxSeconds);
                s_compactNotBefore = Time.unscaledTime + s_compactBackoff;
            }
            // Pending moved-slot work on the looks side is flushed after every pass, finished or
            // not.
            IndirectLooks.FlushMovedTail();
            // The trim hold restarts, since the high mark may just have moved.
            s_trimSince = -1f;
            // With the high mark equal to the live count no holes remain below it, so the free
            // stack is emptied.
            if (s_high == s_live) s_free.Clear();
            s_compactSeenMut = -1; // re-arm after the quiet period whether or not it ran to the end
            // A finished run notes the mutation count, so the gate waits for a new slot change
            // before the next pass.
            if (why == null) { s_compactions++; s_compactDoneMut = s_slotMutations; }
            s_compactMoved += s_cpMovedNow;
            double ms = 1000.0 / Stopwatch.Frequency;
            // Pinned instances are all those that could not move: orphans, double claims and
            // mismatches.
            int pinned = s_cpOrphans + s_cpTwice + s_cpMismatch;
            string line = $"[Indirect] compacted{(why == null ? "" : " (stopped early: " + why + ")")}: slots in use {s_cpHigh0} -> {s_high} for {s_live} live instance(s) ({s_cpMovedNow} moved down, {s_cpHigh0 - s_high} slot(s) fewer for every cull pass); capacity {s_inst.Length} slots ({s_inst.Length * 144L >> 20} MB of slot arrays), unchanged by this; "
                        + $"took {s_cpTicks * ms:0.00} ms of compaction work over {s_cpFrames} frame(s), worst frame {s_cpWorstTicks * ms:0.00} ms (the uploads of the moved slots are in the upload / looks upload phases); "
                        + $"{s_batches.Count} batch(es), unchanged; owners: {s_groups.Count} group(s), {s_cpHandles} handle(s); never moved: orphan instances (live, no owner) {s_cpOrphans}{s_cpOrphanNote}, claimed twice {s_cpTwice}, index mismatch {s_cpMismatch}"
                        + (why != null && backOff ? $"; next try not before {s_compactBackoff:0} s" : "");
            // A finished run logs at Info the first time and whenever the pinned total changes;
            // every other report goes to Debug.
            if (why == null && (!s_compactSaid || pinned != s_compactSaidPinned))
                { s_compactSaid = true; s_compactSaidPinned = pinned; EasyBakeLog.Info(line); }
            else EasyBakeLog.Debug(line);
        }

        private static void SlotCompactReset()
        {
            // Drops any pass and its work arrays and clears the counters for a new world.
            s_cpState = 0;
            s_cpGroups.Clear();
            s_cpOwner = s_cpK = s_cpLane = s_cpLk = s_cpEmpty;
            s_compactSeenMut = s_compactDoneMut = -1;
            s_compactions = 0; s_compactMoved = 0L; s_compactSaidPinned = -1;
            s_compactBackoff = 0f; s_compactNotBefore = 0f; // a new world starts from the short wait
        }

        /// <summary>
        /// Unlike the other switches, these two read true while their config entry is unbound.
        /// </summary>
        private static bool GpuGrowOn => BelriNiaPlugin.IndirectGpuGrow == null || BelriNiaPlugin.IndirectGpuGrow.Value;
        private static bool CompactOn => BelriNiaPlugin.IndirectCompactSlots == null || BelriNiaPlugin.IndirectCompactSlots.Value;

        // ---- Sky depth: EBM roofs in the game's rain and wet mask ----

        internal static void BindSkyDepth(ConfigFile config)
        {
            // Both options default to off; the second only changes how often the game's rain mask
            // is redrawn.
            SkyDepthOn = EbmConfigMove.Bind(config, "24 - Performance - GPU Drawing", "IndirectSkyDepth", false,
                "Roofs EBM draws on the graphics card are added to the game's rain and wet mask (the top-down map that says where open sky is), so rain does not show through a baked house seen from outside and wet looks stay right under it. The player standing under a roof is already covered by EBM's rain shelter. Off = as before.");
            SkyDepthThrottleOn = EbmConfigMove.Bind(config, "24 - Performance - GPU Drawing", "SkyDepthThrottle", false, "The game re-draws its rain mask every second. With this on it is skipped while you have not moved (at most every 5 s). Visible: a roof just built or removed changes where rain falls up to 5 s later.");
        }

        /// <summary>
        /// The mask pass applies only with the option on, a camera that carries a DepthCamera
        /// component, and the bundle shader found.
        /// </summary>
        private static bool SkyDepthTakes(Camera cam) => SkyDepthOn != null && SkyDepthOn.Value && cam != null && cam.GetComponent<DepthCamera>() != null && SkyShader() != null;

        private static Shader SkyShader()
        {
            // The bundle is searched at most once while s_skyLooked stays set; a missing shader is
            // reported once and keeps the pass off.
            if (!s_skyLooked)
            {
                s_skyLooked = true;
                s_skyShader = EbmIndirectAssets.BundleShader("EBM/SkyDepth");
                if (s_skyShader == null) EasyBakeLog.Info("[Indirect] sky depth: EBM's bundle has no EBM/SkyDepth shader; the rain-mask pass is off");
            }
            return s_skyShader;
        }

        /// <summary>A per-source mask material; null when there is no source material.</summary>
        private static Material SkyMat(Material source)
        {
            if (source == null) return null;
            // One mask material is cached per source; an entry whose material was destroyed reads
            // as null and is rebuilt.
            if (s_skyMats.TryGetValue(source, out Material m) && m != null) return m;
            m = new Material(SkyShader()) { name = "EBM sky depth " + source.name, enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            // Alpha-tested sources keep their clip: the texture and cutoff are copied. Other keywords
            // are not carried.
            if (source.IsKeywordEnabled("EBM_ALPHATEST"))
            {
                // Only the alpha-test keyword with its texture and cutoff is carried over, so
                // holes in cutout roofs stay open in the mask.
                m.EnableKeyword("EBM_ALPHATEST");
                if (source.HasProperty("_MainTex")) m.SetTexture("_MainTex", source.GetTexture("_MainTex"));
                if (source.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", source.GetFloat("_Cutoff"));
            }
            s_skyMats[source] = m;
            return m;
        }

        private static bool SkyDepthKeep(Camera cam, bool cpu, int w)
        {
            // When the pass applies, the frame number, the CPU flag and w are kept for later in
            // the frame; otherwise false and nothing is kept.
            if (!SkyDepthTakes(cam)) return false;
            s_skyFrame = Time.frameCount; s_skyCpu = cpu; s_skyW = w; return true;
        }
    }
}
