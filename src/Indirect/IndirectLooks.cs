using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    // Per instance recolor and damage, one Vector4 a slot, mirrored CPU side; only the dirty
    // slot range uploads to the GPU buffer the shaders read as _EbmInstLooks.
    internal static class IndirectLooks
    {
        /// <summary>
        /// The neutral look, held by fresh, cleared and vacated slots. MoveSlot compares against it
        /// to skip uploads.
        /// </summary>
        internal static readonly Vector4 Plain = new Vector4(0f, 1f, 0f, 0f);
        internal static readonly int IdVedrPieceInst = Shader.PropertyToID("_VedrPieceInst");
        internal static readonly int IdEbmInstLooks = Shader.PropertyToID("_EbmInstLooks");
        private static Vector4[] s_looks = new Vector4[0];
        private static int s_dirtyMin = int.MaxValue, s_dirtyMax = -1;
        private sealed class Seen
        {
            public int Version = -1, SnowGen = -1, ExtGen = -1, ShapeGen = -1, Slots = -1;
            public bool Active;
        }
        private static readonly Dictionary<ZoneInstanceGroup, Seen> s_seen = new Dictionary<ZoneInstanceGroup, Seen>();
        // Slot span vacated by MoveSlot since the last FlushMovedTail, added to the dirty range
        // there rather than a write per moved instance.
        private static int s_tailMin = int.MaxValue, s_tailMax = -1;
        /// <summary>
        /// Each slot takes 16 bytes, the size of a Vector4.
        /// </summary>
        internal static long HeapBytes() => s_looks.Length * 16L;

        internal static void EnsureCapacity(int slots)
        {
            if (slots <= s_looks.Length) return;
            // Capacity doubles from at least 1024: length 0 asking for 1500 slots gets 2048. New
            // slots hold Plain and are marked dirty, so a larger buffer kept after a trim gets
            // them too; when the buffer is smaller, Upload reallocates it and uploads the whole mirror.
            int next = Mathf.Max(1024, s_looks.Length);
            while (next < slots) next *= 2;
            int old = s_looks.Length;
            System.Array.Resize(ref s_looks, next);
            for (int i = old; i < next; i++) s_looks[i] = Plain;
            if (old < s_dirtyMin) s_dirtyMin = old;
            if (next - 1 > s_dirtyMax) s_dirtyMax = next - 1;
        }
        internal static void TrimCapacity(int slots)
        {
            if (slots >= s_looks.Length) return;
            System.Array.Resize(ref s_looks, slots);
            // This keeps the dirty range inside the shorter array; trimming to 0 empties it.
            if (s_dirtyMax >= slots) s_dirtyMax = slots - 1;
        }
        internal static void MoveSlot(int from, int to)
        {
            if (from < 0 || to < 0 || from >= s_looks.Length) return;
            Set(to, s_looks[from]);
            // A Plain source needs no vacate write and no tail entry.
            if (s_looks[from] == Plain) return;
            s_looks[from] = Plain;
            if (from < s_tailMin) s_tailMin = from;
            if (from > s_tailMax) s_tailMax = from;
        }
        // Called after a batch of MoveSlot, the vacated span gets uploaded once.
        internal static void FlushMovedTail()
        {
            if (s_tailMax >= s_tailMin)
            {
                // The clamp is needed because a trim after the moves can leave the tail past the
                // array end.
                int hi = Mathf.Min(s_tailMax, s_looks.Length - 1);
                if (hi >= s_tailMin)
                {
                    if (s_tailMin < s_dirtyMin) s_dirtyMin = s_tailMin;
                    if (hi > s_dirtyMax) s_dirtyMax = hi;
                }
            }
            s_tailMin = int.MaxValue;
            s_tailMax = -1;
        }

        internal static void Set(int slot, Vector4 look)
        {
            if (slot < 0) return;
            if (slot >= s_looks.Length) EnsureCapacity(slot + 1);
            // Equal values leave the dirty range unchanged. The range is one span, so writes to
            // slots 3 and 900 upload 898 slots.
            if (s_looks[slot] == look) return;
            s_looks[slot] = look;
            if (slot < s_dirtyMin) s_dirtyMin = slot;
            if (slot > s_dirtyMax) s_dirtyMax = slot;
        }
        internal static void Clear(int slot) => Set(slot, Plain);

        // Integrity check: the GPU copy is read back in chunks of up to 8192 slots and compared
        // with the mirror, the first mismatch is logged once. A readback that completes after
        // the buffer was replaced is dropped.
        private const int Stride = 16;
        private static GraphicsBuffer s_buf;
        private static int s_mismatchLogs;
        private static int s_icStart;
        private static bool s_icPending;
        private static bool s_icSaid;
        internal static int s_icChecks, s_icBad;
        private static int s_icBase, s_icN;
        // Written between the request and its callback only, so it always describes the
        // request the callback reads.
        private static int s_icSkipMin;
        private static int s_icSkipMax;
        private static readonly Vector4[] s_icExpect = new Vector4[8192];
        // Requests the next chunk of the first high slots when no readback is pending.
        internal static void IntegrityTick(int high)
        {
            if (s_icPending || s_buf == null || high <= 0) return;
            // Only slots present in both the mirror and the buffer are checked. The chunk start
            // wraps to 0 once it passes the end.
            int n = Mathf.Min(high, Mathf.Min(s_looks.Length, s_buf.count));
            if (n <= 0) return;
            if (s_icStart >= n) s_icStart = 0;
            int take = Mathf.Min(8192, n - s_icStart);
            // Expected values are copied at request time, so later mirror writes do not change
            // them.
            System.Array.Copy(s_looks, s_icStart, s_icExpect, 0, take);
            s_icBase = s_icStart;
            s_icN = take;
            // Slots still dirty may hold either value while the request is in flight, so
            // they are not compared.
            s_icSkipMin = s_dirtyMin;
            s_icSkipMax = s_dirtyMax;
            s_icStart += take;
            s_icPending = true;
            GraphicsBuffer ic = s_buf;
            // Size and offset are in bytes, 16 a slot.
            AsyncGPUReadback.Request(ic, take * Stride, s_icBase * Stride, r =>
            {
                // This is cleared even on error, so the next tick can request again.
                s_icPending = false;
                if (r.hasError || !ReferenceEquals(ic, s_buf)) return;
                NativeArray<Vector4> dataLooks = r.GetData<Vector4>();
                int diff = 0, first = -1;
                Vector4 firstExp = default, firstGot = default;
                for (int i = 0; i < s_icN && i < dataLooks.Length; i++)
                {
                    int slot = s_icBase + i;
                    if (slot >= s_icSkipMin && slot <= s_icSkipMax) continue;
                    if (dataLooks[i] == s_icExpect[i]) continue;
                    if (first < 0) { first = slot; firstExp = s_icExpect[i]; firstGot = dataLooks[i]; }
                    diff++;
                }
                s_icChecks++;
                if (diff > 0)
                {
                    s_icBad++;
                    // The mismatch is logged once; later mismatches only raise s_icBad.
                    if (!s_icSaid)
                    {
                        s_icSaid = true;
                        EasyBakeLog.Error($"[Integrity] LOOKS MISMATCH at frame {Time.frameCount}: {diff} slot(s) of {s_icN} differ; first slot {first}: expected {firstExp}, GPU has {firstGot}");
                    }
                }
            });
        }
        // Writes a group's looks into its slots, only when the group's content, activity or
        // slot count changed since the last write.
        internal static void WriteGroup(ZoneInstanceGroup group, List<int> slots, List<int> slotInstance)
        {
            if (group == null || slots == null || slotInstance == null) return;
            if (!s_seen.TryGetValue(group, out var seen)) s_seen[group] = seen = new Seen();
            bool active = group.LooksActive;
            int snowGen = group.SnowGeneration, extGen = group.ExtGen, shapeGen = group.ShapeGen;
            // Slot count is part of the key, so a group that gains or loses slots is rewritten
            // even when its versions stayed the same.
            if (seen.Version == group.Version && seen.SnowGen == snowGen && seen.ExtGen == extGen
                && seen.ShapeGen == shapeGen && seen.Active == active && seen.Slots == slots.Count)
                return;
            seen.Version = group.Version;
            seen.SnowGen = snowGen;
            seen.ExtGen = extGen;
            seen.ShapeGen = shapeGen;
            seen.Active = active;
            seen.Slots = slots.Count;
            // Slots pair with instances by index, up to the shorter list.
            int n = Mathf.Min(slots.Count, slotInstance.Count);
            for (int i = 0; i < n; i++)
                Set(slots[i], active ? group.LookOf(slotInstance[i]) : Plain);
        }
        internal static void Forget(ZoneInstanceGroup group)
        {
            if (group != null) s_seen.Remove(group);
        }

        // Returns true when the buffer was (re)allocated.
        internal static bool Upload()
        {
            if (s_looks.Length == 0) return false;
            bool rebuilt = false;
            // The buffer only grows, so a trimmed mirror keeps the larger buffer.
            if (s_buf == null || s_buf.count < s_looks.Length)
            {
                s_buf?.Release();
                s_buf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, s_looks.Length, Stride);
                // A new buffer's contents are unset, so the whole mirror is marked dirty.
                s_dirtyMin = 0;
                s_dirtyMax = s_looks.Length - 1;
                rebuilt = true;
            }
            if (s_dirtyMax >= s_dirtyMin)
            {
                // Managed and GPU starts are the same index, because the mirror maps slot for slot
                // onto the buffer.
                s_buf.SetData(s_looks, s_dirtyMin, s_dirtyMin, s_dirtyMax - s_dirtyMin + 1);
                EbmChurn.NoteLooksUpload(s_dirtyMax - s_dirtyMin + 1);
                s_dirtyMin = int.MaxValue;
                s_dirtyMax = -1;
            }
            return rebuilt;
        }

        internal static void Bind(MaterialPropertyBlock mpb)
        {
            if (mpb == null || s_buf == null) return;
            // Both shader names read the same buffer.
            mpb.SetBuffer(IdVedrPieceInst, s_buf);
            mpb.SetBuffer(IdEbmInstLooks, s_buf);
        }

        internal static void Release()
        {
            s_buf?.Release();
            s_buf = null;
            // Forgetting the groups makes the next WriteGroup rewrite every group.
            s_seen.Clear();
            // The mirror keeps its length; only its values reset.
            for (int i = 0; i < s_looks.Length; i++) s_looks[i] = Plain;
            s_dirtyMin = int.MaxValue;
            s_dirtyMax = -1;
            s_tailMin = int.MaxValue;
            s_tailMax = -1;
        }
    }
}
