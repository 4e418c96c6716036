using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
	internal static partial class EbmIndirect
	{
		private static bool ExactSame(in Matrix4x4 a, in Matrix4x4 b)
		{
			// Exact float equality: a NaN component never equals itself, so such a matrix is never
			// the same. The translation column is compared first.
			return a.m03 == b.m03 && a.m13 == b.m13 && a.m23 == b.m23
				&& a.m00 == b.m00 && a.m10 == b.m10 && a.m20 == b.m20 && a.m30 == b.m30
				&& a.m01 == b.m01 && a.m11 == b.m11 && a.m21 == b.m21 && a.m31 == b.m31
				&& a.m02 == b.m02 && a.m12 == b.m12 && a.m22 == b.m22 && a.m32 == b.m32
				&& a.m33 == b.m33;
		}

		// Sizes a group's slot lists before it draws anything: its lane count times its
		// instance count.
		private static void PresizeSlotLists(ZoneInstanceGroup group, GroupSlots reg)
		{
			// A ragged definition has one lane per LodPart. Otherwise a lodded part has one lane
			// per LOD mesh and any other part has one. Two such parts with 3 and 1 lanes give 4,
			// so 500 instances need 2000 slots.
			int lanesPerInstance = 0;
			var ragged = group.Definition.LodParts;
			if (ragged != null) lanesPerInstance = ragged.Length;
			else
			{
				foreach (var p in group.Definition.Parts)
					lanesPerInstance += p.LodMeshes != null && p.LodMeshes.Length > 0
										&& p.LodHeights != null && p.LodSize > 0f ? p.LodMeshes.Length : 1;
			}
			int slots = group.Matrices.Count * lanesPerInstance;
			// Capacity is only ever raised, never lowered.
			if (reg.Slots.Capacity < slots) reg.Slots.Capacity = slots;
			if (reg.SlotInstance.Capacity < slots) reg.SlotInstance.Capacity = slots;
		}

		// Matches a lane's registered slots against its group's current matrix list in
		// place. Unchanged matrices keep their slots; only changed instances move, so an
		// instance added or removed disturbs that instance and not its neighbours.
		private static void SyncLaneClean(GroupSlots reg, Lane ln, Batch batch,
			List<Matrix4x4> src, LodPart lp, Vector4 bakedLod, float lodStart, float lodEnd)
		{
			int prevN = ln.Mats.Count, curN = src.Count;
			int common = Mathf.Min(prevN, curN);
			// A copy of the old slot list; a reused slot is marked taken with -1.
			var oldSlots = s_syncOldSlots;
			oldSlots.Clear(); oldSlots.AddRange(ln.Slots);
			s_syncHead.Clear(); s_syncNext.Clear();
			// Instances whose matrix is unchanged at the same index keep their slot. Every
			// other previous matrix goes into a map of chains by value, so a current matrix
			// equal to one of them takes that slot instead of a new one.
			if (prevN > 0)
			{
				// The scratch grows to a power of two (300 becomes 512) and never shrinks. Only
				// the first `common` entries are read.
				if (s_syncSame.Length < common) s_syncSame = new bool[Mathf.NextPowerOfTwo(common)];
				for (int i = 0; i < common; i++) s_syncSame[i] = ExactSame(ln.Mats[i], src[i]);
				for (int i = 0; i < prevN; i++)
				{
					// A -1 placeholder keeps s_syncNext indexed by previous index even for slots
					// kept in place.
					if (i < common && s_syncSame[i]) { s_syncNext.Add(-1); continue; }
					var m = ln.Mats[i]; int head;
					// Equal matrices form a chain: the head is the latest previous index, and
					// s_syncNext links it to the one before. For equal matrices at 2 and 5, head
					// is 5, next[5] is 2 and next[2] is -1.
					s_syncNext.Add(s_syncHead.TryGetValue(m, out head) ? head : -1);
					s_syncHead[m] = i;
				}
			}
			ln.Mats.Clear();
			ln.Slots.Clear();
			if (ln.Mats.Capacity < curN) ln.Mats.Capacity = curN;
			if (ln.Slots.Capacity < curN) ln.Slots.Capacity = curN;
			// With no leftover matrices, the map lookup is skipped.
			bool leftovers = s_syncHead.Count > 0;
			for (int g = 0; g < curN; g++)
			{
				var m = src[g];
				int slot;
				if (g < common && s_syncSame[g]) { slot = oldSlots[g]; oldSlots[g] = -1; }
				else
				{
					int pi;
					if (leftovers && s_syncHead.TryGetValue(m, out pi))
					{
						slot = oldSlots[pi]; oldSlots[pi] = -1;
						int nx = s_syncNext[pi];
						// When a chain runs out, its key is dropped, so a further equal matrix
						// gets a fresh instance.
						if (nx < 0) s_syncHead.Remove(m); else s_syncHead[m] = nx;
					}
					else if (lp != null)
					{
						var lodWorld = Vector4.zero;
						if (lp.Size > 0f)
						{
							// LOD distance is measured from RefFirst placed by the instance; w
							// carries the size. A size of 0 leaves the vector zero.
							var refWorld = m.MultiplyPoint3x4(lp.RefFirst);
							lodWorld = new Vector4(refWorld.x, refWorld.y, refWorld.z, lp.Size);
						}
						slot = AddInstance(batch, m * lp.FromFirst, lodWorld, lodStart, lodEnd);
					}
					else
					{
						slot = batch.LodPerInstance
							? AddInstance(batch, m, LodWorld(bakedLod, m), lodStart, lodEnd)
							: AddInstance(batch, m, BakedLod(batch, m));
					}
				}
				ln.Mats.Add(m);
				ln.Slots.Add(slot);
				// The registration lists are appended lane by lane; SlotInstance holds each slot's
				// instance index.
				reg.Slots.Add(slot);
				reg.SlotInstance.Add(g);
			}
			// Unclaimed old slots are freed only after every current matrix has been placed.
			// Freeing earlier could let AddInstance hand one out while a later equal matrix still
			// expects to claim it.
			for (int g = 0; g < oldSlots.Count; g++)
				if (oldSlots[g] >= 0) RemoveInstance(oldSlots[g]);
		}

		// The add paths' step clock: running only inside a timed sync, and then for one add in 16.
		private static long StBegin()
		{
			if (!s_stInSync) return 0L;
			s_stCounter++;
			// The low four bits select one call in 16.
			if ((s_stCounter & 15) != 0) return 0L;
			return Stopwatch.GetTimestamp();
		}

		// Charges the time since `t` to a step and restarts the clock; a zero `t` is an
		// unsampled add.
		private static void StMark(int step, ref long t)
		{
			if (t == 0L) return;
			long now = Stopwatch.GetTimestamp();
			s_stTicks[step] += now - t;
			s_stHits[step]++;
			t = now;
		}

		// The per-group resync, timed into the 30 s window, the worst frame and the slowest-sync
		// leaderboard. Untimed unless profiling and debug logging are both on.
		private static void SyncTimed(ZoneInstanceGroup group, GroupSlots reg)
		{
			if (!s_phOn || !EasyBakeLog.DebugOn())
			{
				Sync(group, reg);
				return;
			}
			// `Version == -1`: this group has not been synced yet.
			bool first = reg.Version == -1;
			// A change in gen-0 collection count marks a sync that a GC ran inside.
			int addsAt = s_addsWindow, removesAt = s_removesWindow, gcAt = GC.CollectionCount(0);
			long t = Stopwatch.GetTimestamp();
			s_stInSync = true;
			// The finally clears the flag, so a throwing Sync does not leave sampling on for later
			// adds.
			try { Sync(group, reg); }
			finally { s_stInSync = false; }
			long dt = Stopwatch.GetTimestamp() - t;
			int dAdds = s_addsWindow - addsAt, dRemoves = s_removesWindow - removesAt;
			bool gc = GC.CollectionCount(0) != gcAt;
			s_stFrameTicks += dt; s_stFrameGroups++; s_stFrameAdds += dAdds; s_stFrameRemoves += dRemoves; s_stFrameGc |= gc;
			s_stGroups++;
			if (first) s_stFirstGroups++;
			if (gc) s_stGcSyncs++;
			s_stTotalTicks += dt; s_stAdds += dAdds; s_stRemoves += dRemoves;
			// The leaderboard of 8 fills first; once full, this sync replaces its smallest entry
			// if it took longer.
			int idx;
			if (s_stTopCount < 8) { idx = s_stTopCount; s_stTopCount++; }
			else
			{
				idx = -1;
				for (int k = 0; k < 8; k++) if (idx < 0 || s_stTop[k].Ticks < s_stTop[idx].Ticks) idx = k;
				// A sync that does not beat the smallest entry is left off, though it is already
				// counted above.
				if (dt <= s_stTop[idx].Ticks) return;
			}
			s_stTop[idx] = new StRow
			{
				Prefab = group.PrefabHash, Adds = dAdds, Removes = dRemoves,
				Instances = group.Matrices.Count, Lanes = reg.Lanes.Count,
				Ticks = dt, First = first, Gc = gc,
			};
		}

		private static void SyncTimerFrameEnd()
		{
			if (s_stFrameTicks > s_stWorstTicks)
			{
				s_stWorstTicks = s_stFrameTicks; s_stWorstGroups = s_stFrameGroups;
				s_stWorstAdds = s_stFrameAdds; s_stWorstRemoves = s_stFrameRemoves; s_stWorstGc = s_stFrameGc;
			}
			s_stFrameTicks = 0L; s_stFrameGroups = 0; s_stFrameAdds = 0; s_stFrameRemoves = 0; s_stFrameGc = false;
			// The worst-frame figures update every frame, but the log goes out at most once per 30
			// s and only after a timed sync.
			if (s_stGroups == 0 || Time.unscaledTime < s_stNextLog) return;
			s_stNextLog = Time.unscaledTime + 30f;
			double ms = 1000.0 / Stopwatch.Frequency;
			var sb = new StringBuilder(640);
			sb.Append(string.Format("[Indirect] sync 30 s: {0} group sync(s) ({1} first registrations), {2} adds, {3} removes, {4:0.0} ms in all",
				s_stGroups, s_stFirstGroups, s_stAdds, s_stRemoves, s_stTotalTicks * ms));
			if (s_stAdds > 0) sb.Append(string.Format(" = {0:0.00} us per add", s_stTotalTicks * ms * 1000.0 / s_stAdds));
			sb.Append(string.Format(", {0} with a GC inside. Worst frame {1:0.0} ms: {2} group(s), {3} adds, {4} removes, GC {5}. One add in {6}, ns a step:",
				s_stGcSyncs, s_stWorstTicks * ms, s_stWorstGroups, s_stWorstAdds, s_stWorstRemoves, s_stWorstGc ? "yes" : "no", 16));
			long sum = 0L;
			for (int i = 0; i < 6; i++)
			{
				// These are averages over sampled adds only.
				double ns = s_stHits[i] > 0 ? s_stTicks[i] * 1e9 / Stopwatch.Frequency / s_stHits[i] : 0.0;
				sb.Append(string.Format(" {0} {1:0}", StName[i], ns));
				// The per-step averages are summed in ticks with integer division.
				if (s_stHits[i] > 0) sum += s_stTicks[i] / s_stHits[i];
			}
			sb.Append(string.Format(" (sum {0:0}; the rest of the per-add figure is lane matching, lists and the fixed cost of a Sync).",
				sum * 1e9 / Stopwatch.Frequency));
			EasyBakeLog.Debug(sb.ToString());
			sb.Length = 0; sb.Append("[Indirect] slowest group syncs:");
			for (int r = 0; r < s_stTopCount; r++)
			{
				int best = r;
				// A selection sort, largest first, over at most 8 rows.
				for (int k = r + 1; k < s_stTopCount; k++) if (s_stTop[k].Ticks > s_stTop[best].Ticks) best = k;
				var row = s_stTop[best]; s_stTop[best] = s_stTop[r]; s_stTop[r] = row;
				var pg = SafePrefab.Get(row.Prefab);
				sb.Append(string.Format(" '{0}' {1:0.00} ms, {2} instances x {3} lanes, {4} adds, {5} removes, {6}{7};",
					pg != null ? pg.name : row.Prefab.ToString(), row.Ticks * ms, row.Instances, row.Lanes,
					row.Adds, row.Removes, row.First ? "first" : "change", row.Gc ? ", GC" : ""));
			}
			EasyBakeLog.Debug(sb.ToString());
			// Every counter restarts here for the next 30 s window.
			Array.Clear(s_stTicks, 0, 6); Array.Clear(s_stHits, 0, 6);
			s_stTopCount = 0; s_stGcSyncs = 0; s_stRemoves = 0; s_stAdds = 0; s_stFirstGroups = 0; s_stGroups = 0;
			s_stTotalTicks = 0L; s_stWorstTicks = 0L; s_stWorstRemoves = 0; s_stWorstAdds = 0; s_stWorstGroups = 0; s_stWorstGc = false;
		}

		// Whether large group syncs are prepared on a job and switched live in one go.
		private static bool StagedSyncOn => BelriNiaPlugin.IndirectStagedSync != null && BelriNiaPlugin.IndirectStagedSync.Value;

		// Classifies a staged instance's matrix: 0 sound, 1 a non-finite component, 2 a
		// degenerate (near-zero axis or near-singular) matrix, 3 a world bound over 300 m that
		// is also far larger than its mesh's own. `scaleNote` flags an unusually large or
		// small axis scale that is still finite.
		private static int StageBadMath(Bounds localBounds, Matrix4x4 m, out bool scaleNote)
		{
			scaleNote = false;
			// Non-finite components are caught before any arithmetic that would spread them.
			for (int k = 0; k < 16; k++)
				if (float.IsNaN(m[k]) || float.IsInfinity(m[k])) return 1;
			// Column lengths, not decomposition: this must never throw on any matrix.
			float x = new Vector3(m.m00, m.m10, m.m20).magnitude;
			float y = new Vector3(m.m01, m.m11, m.m21).magnitude;
			float z = new Vector3(m.m02, m.m12, m.m22).magnitude;
			float longAxis = Mathf.Max(x, Mathf.Max(y, z));
			float shortAxis = Mathf.Min(x, Mathf.Min(y, z));
			float det = m.determinant;
			var bounds = TransformBounds(localBounds, m);
			// The determinant is compared with the product of the axis lengths, so the test
			// ignores overall scale. Orthogonal axes of length 2 give det 8 against a limit of
			// 0.0008.
			if (shortAxis <= 1e-6f || Mathf.Abs(det) < 0.0001f * x * y * z)
				return 2;
			if (bounds.size.magnitude > 300f && bounds.size.magnitude > MaxBoxPerMeshSize * (2f * localBounds.extents.magnitude))
				return 3;
			scaleNote = longAxis > 10f || shortAxis < RegBeat;
			return 0;
		}

		// Bit tests against the staged ledger. It grows with the table; a slot past its
		// end is not staged.
		private static bool IsStaged(int slot)
		{
			// For slot 130 this is word 2, bit 2.
			int w = slot >> 6;
			return w < s_stagedBits.Length && (s_stagedBits[w] & (1UL << (slot & 63))) != 0;
		}

		private static void SetStaged(int slot, bool on)
		{
			int w = slot >> 6;
			if (w >= s_stagedBits.Length)
			{
				// Clearing a bit past the ledger's end changes nothing, so it does not grow the
				// ledger.
				if (!on) return;
				Array.Resize(ref s_stagedBits, Mathf.NextPowerOfTwo(w + 1));
			}
			ulong bit = 1UL << (slot & 63);
			bool was = (s_stagedBits[w] & bit) != 0;
			// The count changes only on a real transition, so setting a bit twice does not count
			// it twice.
			if (on == was) return;
			if (on) { s_stagedBits[w] |= bit; s_stagedCount++; }
			else { s_stagedBits[w] &= ~bit; s_stagedCount--; }
		}

		// A slot for a building group: a free one below the in-use high-water mark if
		// there is one, else a new top slot, growing the tables when needed.
		private static int AllocSlot()
		{
			s_slotMutations++;
			while (s_free.Count > 0)
			{
				int took = s_free.PopBelow(s_high, s_instBatch);
				if (took < 0) break;
				// A free-list entry that is staged is already in use by a build.
				if (IsStaged(took)) continue;
				return took;
			}
			int next = s_high++;
			if (next >= s_inst.Length)
			{
				// The tables double, starting at 1024 entries at least.
				int grown = Mathf.Max(1024, s_inst.Length * 2);
				Array.Resize(ref s_inst, grown); Array.Resize(ref s_instBatch, grown);
				Array.Resize(ref s_instPos, grown); Array.Resize(ref s_instLod, grown);
				IndirectLooks.EnsureCapacity(grown);
				// The bindings must be rebuilt against the grown arrays.
				s_bindingsDirty = true;
			}
			return next;
		}

		// Gives back a slot a build took up and then never flipped, and lowers the
		// high-water mark past empty, unstaged top slots when compaction is on.
		private static void ReleaseStagedSlot(int slot)
		{
			SetStaged(slot, false);
			s_free.Push(slot);
			// The mark drops only when the top slot is released, and it stops at the first slot
			// that is in use or staged.
			if (CompactOn && slot == s_high - 1)
				while (s_high > 0 && s_instBatch[s_high - 1] == 0 && !IsStaged(s_high - 1)) s_high--;
		}

		// The upload set: every slot a flip rewrote, and nothing else.
		private static void FlipDirty(int slot)
		{
			if (slot < s_flipMin) s_flipMin = slot;
			if (slot > s_flipMax) s_flipMax = slot;
			int w = slot >> 6;
			if (w >= s_flipBits.Length)
				Array.Resize(ref s_flipBits, Mathf.NextPowerOfTwo(w + 1));
			s_flipBits[w] |= 1UL << (slot & 63);
		}

		// Ships the flipped slots' batch indices in runs of nearby flipped slots, in one
		// pass over the dirty span, then clears the set.
		private static void UploadFlips()
		{
			if (s_flipMax < s_flipMin || s_instBatchBuf == null) return;
			int w0 = s_flipMin >> 6, w1 = Mathf.Min(s_flipMax >> 6, s_flipBits.Length - 1);
			int runStart = -1, runEnd = -1;
			for (int w = w0; w <= w1; w++)
			{
				ulong word = s_flipBits[w];
				if (word == 0) continue;
				for (int b = 0; b < 64; b++)
				{
					if ((word & (1UL << b)) == 0) continue;
					int s = (w << 6) + b;
					// Slots past the high-water mark are not shipped.
					if (s >= s_high) break;
					if (runStart < 0) { runStart = runEnd = s; continue; }
					// Past a gap of more than 256 slots, ship the run and start anew.
					if (s - runEnd > 256)
					{
						FlipRun(runStart, runEnd - runStart + 1);
						runStart = s;
					}
					runEnd = s;
				}
			}
			if (runStart >= 0) FlipRun(runStart, runEnd - runStart + 1);
			Array.Clear(s_flipBits, w0, w1 - w0 + 1);
			s_flipMin = int.MaxValue; s_flipMax = -1;
		}

		private static void FlipRun(int start, int n)
		{
			// The same index is used on both sides, at 4 bytes per slot.
			s_instBatchBuf.SetData(s_instBatch, start, start, n);
			s_upRuns++; s_upBytes += n * 4L; s_stFlipUpSlots += n;
		}

		// Called once per sync, before Sync reads any reservation. Returns true while the
		// group stays on the legacy path (staging just begun, still running or deferred),
		// false when the legacy sync should run normally or the stage has just flipped.
		private static bool StageTake(ZoneInstanceGroup group, GroupSlots reg)
		{
			var st = reg.Stage;
			if (st == null)
			{
				// Only a group's first sync is staged, before it has any lanes.
				if (!StagedSyncOn || reg.Version != -1 || reg.Lanes.Count != 0) return false;
				int addsExpected = StageCountAdds(group);
				if (addsExpected < 256) { s_stSmall++; return false; }
				BeginStage(group, reg, addsExpected);
				s_stLegacyFrames++;
				return true;
			}
			// Staging switched off: cancel the build under way and forfeit its slots.
			if (!StagedSyncOn) { CancelStage(reg); return false; }
			// The job or the fill is still running.
			if (!st.JobDone || st.Cursor < st.Entries) { s_stLegacyFrames++; return true; }
			// Flips already took 1 ms this frame: defer this one and ask for a full walk.
			if (s_stFlipFrame == s_frame && s_stFlipTicksFrame >= (long)(1.0 * Stopwatch.Frequency / 1000.0))
			{
				s_stDeferred++; s_stLegacyFrames++;
				RequestFullWalk("StageTake", "/_/EasyBake/Indirect/EbmIndirectStagedSync.cs");
				return true;
			}
			Flip(reg, st);
			return false;
		}

		// The adds a group's sync would make: its lanes times its instances.
		private static int StageCountAdds(ZoneInstanceGroup group)
		{
			int instances = group.Matrices.Count;
			if (instances == 0 || group.Definition == null) return 0;
			int lanes = 0;
			var rp = group.Definition.LodParts;
			if (rp != null) { lanes = rp.Length; return lanes * instances; }
			var parts = group.Definition.Parts;
			if (parts == null) return 0;
			foreach (var part in parts)
			{
				// This lodded test and the null-mesh skip must match BeginStage, or the expected
				// adds differ from the lanes actually built.
				var levels = part.LodMeshes; int n = levels != null && levels.Length > 0 && part.LodHeights != null && part.LodSize > 0f ? levels.Length : 1;
				for (int lvl = 0; lvl < n; lvl++)
				{
					var mesh = n == 1 ? part.NearMesh : levels[lvl];
					if (mesh != null) lanes++;
				}
			}
			return lanes * instances;
		}

		// Enumerates the lanes once, in AddInstance's lane order, and schedules the
		// preparation job over every lane and instance.
		private static void BeginStage(ZoneInstanceGroup group, GroupSlots reg, int adds)
		{
			int instances = group.Matrices.Count;
			s_stBatchScratch.Clear(); s_stLaneScratch.Clear();
			var ragged = group.Definition.LodParts;
			if (ragged != null)
			{
				foreach (var lp in ragged)
				{
					var rp = lp.RenderParams; bool lodded = lp.Size > 0f;
					float lodStart = lodded ? lp.Start : float.MaxValue, lodEnd = lodded ? lp.End : 0f;
					var b = BatchOf(lp.Mesh, lp.SubMesh, EbmIndirectAssets.VariantFor(rp.material), rp.shadowCastingMode, rp.receiveShadows, rp.layer, rp.renderingLayerMask, lodStart, lodEnd, lp.Last);
					s_stBatchScratch.Add(b);
					s_stLaneScratch.Add(new StageLane
					{
						Kind = 0, LodFromFirst = lp.FromFirst, RefFirst = lp.RefFirst, Size = lp.Size, Lod = Vector4.zero,
						LodStart = lodStart, LodEnd = lodEnd,
						BatchStart = b.StartHeight, BatchEnd = b.EndHeight, LocalBounds = b.LocalBounds, PerInst = b.LodPerInstance ? 1 : 0,
						PartFromFirst = Matrix4x4.identity,
					});
				}
			}
			else
			{
				var parts = group.Definition.Parts;
				for (int p = 0; p < parts.Length; p++)
				{
					var part = parts[p]; var levels = part.LodMeshes;
					int n = levels != null && levels.Length > 0 && part.LodHeights != null && part.LodSize > 0f ? levels.Length : 1;
					for (int lvl = 0; lvl < n; lvl++)
					{
						var mesh = n == 1 ? part.NearMesh : levels[lvl];
						if (mesh == null) continue;
						var b = BatchFor(part, mesh, lvl, n, out var lod, out var lodStart, out var lodEnd);
						s_stBatchScratch.Add(b);
						// Only parts after the first carry their FromFirst transform; the first
						// part uses identity.
						bool deferred = p > 0;
						s_stLaneScratch.Add(new StageLane
						{
							Kind = 1, PartOffset = deferred ? 1 : 0,
							PartFromFirst = deferred ? part.FromFirst : Matrix4x4.identity,
							LodFromFirst = Matrix4x4.identity, Lod = lod, LodStart = lodStart, LodEnd = lodEnd,
							BatchStart = b.StartHeight, BatchEnd = b.EndHeight, LocalBounds = b.LocalBounds, PerInst = b.LodPerInstance ? 1 : 0,
						});
					}
				}
			}
			int lanes = s_stLaneScratch.Count;
			var st = new GroupStage
			{
				Group = group, Version = group.Version, N = instances, Entries = lanes * instances,
				Adds = adds, LodParts = ragged != null, ScheduledFrame = s_frame,
				Batches = s_stBatchScratch.ToArray(),
			};
			// The group context is the first instance's position. The arrays are Persistent:
			// they live for the group's whole staging.
			var ctxPos = group.Matrices[0].GetColumn(3);
			st.CtxPos = (Vector3)ctxPos;
			st.M = new Unity.Collections.NativeArray<Matrix4x4>(instances, Unity.Collections.Allocator.Persistent);
			st.Lanes = new Unity.Collections.NativeArray<StageLane>(lanes, Unity.Collections.Allocator.Persistent);
			st.Out = new Unity.Collections.NativeArray<StageOut>(lanes * instances, Unity.Collections.Allocator.Persistent);
			st.Slot = new Unity.Collections.NativeArray<int>(lanes * instances, Unity.Collections.Allocator.Persistent);
			var src = group.Matrices;
			// The job reads this copy, so later edits to the group's list cannot reach it while it
			// runs.
			for (int i = 0; i < instances; i++) st.M[i] = src[i];
			for (int l = 0; l < lanes; l++) st.Lanes[l] = s_stLaneScratch[l];
			var job = new StagePrepJob { M = st.M, Lanes = st.Lanes, N = instances, Out = st.Out };
			// The job runs over lanes * instances entries, 64 to a worker batch.
			st.Job = job.Schedule(st.Entries, 64);
			// This starts the workers now instead of at the next sync point.
			JobHandle.ScheduleBatchedJobs();
			reg.Stage = st;
			s_stageList.Add(st);
			s_stBegun++; s_stgAdds += adds;
			if (!s_stSaid)
			{
				s_stSaid = true;
				var pg = SafePrefab.Get(group.PrefabHash);
				EasyBakeLog.Info(string.Format(
					"[Indirect] IndirectStagedSync on: first group staged ('{0}', {1} adds). Groups of {2}+ adds are prepared on a job, filled at most {3:0.0} ms a frame and flipped in one frame; they draw instanced until then. Numbers: the Debug line '[Indirect] staged sync 30 s'.",
					pg != null ? pg.name : group.PrefabHash.ToString(), adds, 256, 2.0));
			}
		}

		// Fills one prepared entry into a fresh slot, marked staged until the flip.
		private static void CommitEntry(GroupStage st, int e)
		{
			var o = st.Out[e];
			// Entries are lane-major: e = lane * N + instance. With N = 100, entry 250 is lane 2,
			// instance 50.
			int laneIdx = e / st.N;
			var b = st.Batches[laneIdx];
			int slot = AllocSlot();
			// A staged slot is skipped by AllocSlot and by the high-water trim until the flip
			// clears it.
			st.Slot[e] = slot; SetStaged(slot, true);
			if ((o.Flags & 1) != 0)
			{
				SetGroupContext(st.N, st.CtxPos);
				if (!BadInstance(b, StageMatrix(st, laneIdx, o))) s_stBadDisagree++;
				// A bad instance's slot holds empty data.
				s_inst[slot] = default; s_instPos[slot] = Vector3.zero; s_instLod[slot] = Vector4.zero;
			}
			else
			{
				if ((o.Flags & (2 | 4)) != 0)
				{
					SetGroupContext(st.N, st.CtxPos);
					var m = StageMatrix(st, laneIdx, o);
					if ((o.Flags & 2) != 0 && BadInstance(b, m)) s_stBadDisagree++;
					if ((o.Flags & 4) != 0) NoteMatrix(m, m.inverse);
				}
				// Squared scales of 1e8 or more (an axis of 1e4) are ignored. SqScale 9 against
				// MaxScale 2 raises MaxScale to 3.
				if (o.SqScale > b.MaxScale * b.MaxScale && o.SqScale < 1e8f) b.MaxScale = Mathf.Sqrt(o.SqScale);
				s_inst[slot] = o.G;
				s_instPos[slot] = o.Pos;
				s_instLod[slot] = b.LodPerInstance ? PackLod(o.LodWorld, o.CellStart, o.EndDist) : o.LodWorld;
			}
			MarkDirty(slot);
		}

		// The matrix a job entry transforms: a LOD part's lane composes its own transform
		// onto the source matrix.
		private static Matrix4x4 StageMatrix(GroupStage st, int lane, StageOut o)
		{
			var l = st.Lanes[lane];
			return l.Kind != 0 ? o.Src : o.Src * l.LodFromFirst;
		}

		// Makes a filled stage the group's registration in one pass: lanes, slots, batch
		// counts, world bounds and cells, then disposes the stage.
		private static void Flip(GroupSlots reg, GroupStage st)
		{
			long t0 = Stopwatch.GetTimestamp();
			int instances = st.N;
			reg.Slots.Clear(); reg.SlotInstance.Clear(); reg.Lanes.Clear();
			if (reg.Slots.Capacity < st.Entries) reg.Slots.Capacity = st.Entries;
			if (reg.SlotInstance.Capacity < st.Entries) reg.SlotInstance.Capacity = st.Entries;
			for (int bi = 0; bi < st.Batches.Length; bi++)
			{
				var sl = st.Lanes[bi]; var b = st.Batches[bi];
				var lane = new Lane { Batch = b, Lod = sl.Lod, Start = sl.LodStart, End = sl.LodEnd };
				lane.Mats.Capacity = instances; lane.Slots.Capacity = instances;
				reg.Lanes.Add(lane);
				// The batch index is stored plus one, so 0 in s_instBatch means an empty slot, as
				// the trim in ReleaseStagedSlot relies on.
				uint packed = (uint)(b.Index + 1);
				for (int i = 0; i < instances; i++)
				{
					int e = bi * instances + i;
					var o = st.Out[e]; int slot = st.Slot[e];
					SetStaged(slot, false);
					s_instBatch[slot] = packed;
					FlipDirty(slot);
					s_live++; s_addsWindow++; b.Count++;
					// RequestPlace is called once Count passes Capacity.
					if (b.Count > b.Capacity) RequestPlace(b);
					if (b.Count == 1) NoteFirstInstance();
					// A bad entry still counts in its batch but adds nothing to the bounds or
					// cells.
					if ((o.Flags & 1) == 0)
					{
						// Merged in index order into the batch's world AABB.
						if (!b.WorldSet) { b.World = o.Wb; b.WorldSet = true; }
						else b.World.Encapsulate(o.Wb);
						s_phEpoch++; s_cells.Add(b.Index, o.Pos, o.Wb.min, o.Wb.max, o.CellEnd, o.CellStart);
					}
					lane.Mats.Add(o.Src);
					lane.Slots.Add(slot);
					reg.Slots.Add(slot);
					reg.SlotInstance.Add(i);
				}
			}
			// This is the version taken when staging began, and the flipped slots hold the
			// matrices copied then.
			reg.Version = st.Version;
			if (st.LodParts) s_lodPartGroups++;
			reg.Stage = null;
			s_stageList.Remove(st);
			DisposeStage(st);
			long dt = Stopwatch.GetTimestamp() - t0;
			// The per-frame flip totals restart on the first flip of a new frame.
			if (s_stFlipFrame != s_frame) { s_stFlipFrame = s_frame; s_stFlipTicksFrame = 0L; s_stFlipGroupsFrame = 0; }
			s_stFlipTicksFrame += dt; s_stFlipGroupsFrame++;
			s_stFlips++; s_stFlipTicks += dt; s_stFlipAdds += st.Entries;
			if (dt > s_stFlipWorstGroupTicks)
			{ s_stFlipWorstGroupTicks = dt; s_stFlipWorstPrefab = st.Group.PrefabHash; s_stFlipWorstAdds = st.Entries; }
		}

		// Abandons a group's stage: completes an unfinished job first, gives back the
		// slots filled so far, and leaves the group's version and bindings as they are.
		private static void CancelStage(GroupSlots reg)
		{
			var st = reg.Stage;
			if (st == null) return;
			// The job writes Out, so it must finish before any slot goes back or an array is
			// disposed.
			if (!st.JobDone) { st.Job.Complete(); st.JobDone = true; }
			// Only entries below Cursor were given slots.
			for (int e = 0; e < st.Cursor; e++) ReleaseStagedSlot(st.Slot[e]);
			reg.Stage = null;
			s_stageList.Remove(st);
			DisposeStage(st);
			s_stCancels++;
		}

		private static void DisposeStage(GroupStage st)
		{
			// IsCreated guards each array so a stage can be disposed safely.
			if (st.M.IsCreated) st.M.Dispose();
			if (st.Lanes.IsCreated) st.Lanes.Dispose();
			if (st.Out.IsCreated) st.Out.Dispose();
			if (st.Slot.IsCreated) st.Slot.Dispose();
		}

		// Disposes every stage and clears the staged and flip ledgers. Completes each
		// unfinished job first, or disposing its still-live arrays races its workers.
		private static void StageReleaseAll()
		{
			foreach (var st in s_stageList)
			{
				if (!st.JobDone) { st.Job.Complete(); st.JobDone = true; }
				DisposeStage(st);
			}
			s_stageList.Clear();
			Array.Clear(s_stagedBits, 0, s_stagedBits.Length); s_stagedCount = 0;
			Array.Clear(s_flipBits, 0, s_flipBits.Length);
			s_flipMin = int.MaxValue; s_flipMax = -1;
		}

		// The per-frame driver: collects finished jobs and fills their entries within a
		// 2 ms budget, asking for a full walk when a stage's fill completes.
		private static void StageTick()
		{
			if (s_stageList.Count > 0)
			{
				long leftAt = s_stCommitEntries;
				long t0 = Stopwatch.GetTimestamp();
				// 2 ms in Stopwatch ticks; at 10,000,000 ticks a second this is 20,000.
				long budget = (long)(2.0 * Stopwatch.Frequency / 1000.0);
				bool spent = false;
				// A spent budget stops the pass, so stages earlier in the list are filled first
				// and later ones wait a frame.
				for (int li = 0; li < s_stageList.Count && !spent; li++)
				{
					var st = s_stageList[li];
					if (!st.JobDone)
					{
						// IsCompleted polls without blocking. Complete is still needed before the
						// main thread reads Out.
						if (!st.Job.IsCompleted) continue;
						st.Job.Complete(); st.JobDone = true;
						int waited = s_frame - st.ScheduledFrame;
						s_stJobs++; s_stWaitFrames += waited;
						if (waited > s_stWaitMax) s_stWaitMax = waited;
					}
					// A fully filled stage waits here for StageTake to flip it.
					if (st.Cursor >= st.Entries) continue;
					while (st.Cursor < st.Entries)
					{
						CommitEntry(st, st.Cursor++); s_stCommitEntries++;
						// The clock is read every 32 fills.
						if ((st.Cursor & 31) == 0 && Stopwatch.GetTimestamp() - t0 >= budget) { spent = true; break; }
					}
					if (st.Cursor >= st.Entries)
						RequestFullWalk("StageTick", "/_/EasyBake/Indirect/EbmIndirectStagedSync.cs");
				}
				long fillDt = Stopwatch.GetTimestamp() - t0;
				// Frames with no fills are left out of the fill averages.
				if (s_stCommitEntries > leftAt)
				{
					s_stCommitFrames++; s_stCommitTicks += fillDt;
					if (fillDt > s_stCommitWorst) s_stCommitWorst = fillDt;
				}
			}
			// Keeps the worst frame's total flip time for the log.
			if (s_stFlipFrame == s_frame && s_stFlipTicksFrame > s_stFlipWorstFrame)
			{ s_stFlipWorstFrame = s_stFlipTicksFrame; s_stFlipWorstFrameGroups = s_stFlipGroupsFrame; }
			StageLog();
		}
	}
}
