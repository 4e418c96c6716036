using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    // The seam other code adds instances through. Handles are epoch tagged ids, a world reload
    // starts a new epoch, so a handle from an earlier epoch reads as "no batch" and Remove and
    // SetMatrix ignore it.
    internal static class IndirectBatches
    {
        // Identity layer under the seam: compaction moves slots, so a stored slot would go
        // stale. A handle is an id, the slot is looked up at use.
        private const int SlotBits = 22, SlotMask = (1 << SlotBits) - 1;
        private static int[] s_idSlot = new int[0], s_idFree = new int[0];
        private static int s_idEpoch = -1;
        private static int s_idHigh, s_idFreeN;
        private static int IdNew(int slot)
        {
            // A new epoch resets the id tables on the first Add, so ids restart at 0.
            if (s_idEpoch != EbmIndirect.Epoch) { s_idEpoch = EbmIndirect.Epoch; s_idHigh = 0; s_idFreeN = 0; }
            int id;
            // Freed ids are reused, last freed first.
            if (s_idFreeN > 0) id = s_idFree[--s_idFreeN];
            else
            {
                // When ids run out this returns -1, and Add then removes the instance it placed.
                if (s_idHigh > SlotMask) return -1;
                id = s_idHigh++;
                if (id >= s_idSlot.Length) Array.Resize(ref s_idSlot, Mathf.Max(1024, s_idSlot.Length * 2));
            }
            s_idSlot[id] = slot;
            return id;
        }
        // Slot of a handle; -1 for a stale epoch or an unknown id.
        private static int IdSlot(int handle)
        {
            // A negative handle, such as the -1 that Add returns on failure, is rejected here.
            if (handle < 0 || (handle >> SlotBits) != EbmIndirect.Epoch || s_idEpoch != EbmIndirect.Epoch) return -1;
            int id = handle & SlotMask;
            // Ids not handed out this epoch read as unknown, and freed ids hold -1.
            if (id >= s_idHigh) return -1;
            return s_idSlot[id];
        }
        private static void IdFree(int id)
        {
            s_idSlot[id] = -1;
            if (s_idFreeN >= s_idFree.Length) Array.Resize(ref s_idFree, Mathf.Max(1024, s_idFree.Length * 2));
            s_idFree[s_idFreeN++] = id;
        }
        // Compaction census support: a slot one live id points at gets -(id + 2), a slot more
        // than one points at gets twice. Returns the live id count.
        internal static int FillOwners(int[] owner, int high, int none, int twice, ref int twiceCount)
        {
            if (s_idEpoch != EbmIndirect.Epoch) return 0;
            int n = 0;
            for (int id = 0; id < s_idHigh; id++)
            {
                int slot = s_idSlot[id];
                if (slot < 0) continue;
                n++;
                // An id whose slot lies at or past high still counts as live but marks nothing.
                if (slot >= high) continue;
                if (owner[slot] != none)
                {
                    // twiceCount counts slots once each, however many extra ids share them.
                    if (owner[slot] != twice) twiceCount++;
                    owner[slot] = twice;
                }
                else owner[slot] = -(id + 2);
            }
            return n;
        }
        internal static bool MoveId(int id, int from, int to)
        {
            // The id moves only when it still points at from.
            if (s_idEpoch != EbmIndirect.Epoch || id < 0 || id >= s_idHigh || s_idSlot[id] != from) return false;
            s_idSlot[id] = to;
            return true;
        }

        /// <summary>
        /// An unset coverage setting counts as on.
        /// </summary>
        public static bool Active => EbmIndirect.Active &&
            (BelriNiaPlugin.IndirectCoverage == null || BelriNiaPlugin.IndirectCoverage.Value);

        public static event Action ActiveChanged { add => EbmIndirect.ActiveChanged += value; remove => EbmIndirect.ActiveChanged -= value; }

        // Whether the indirect tables are live, regardless of the coverage setting.
        public static bool TablesLive => EbmIndirect.Active;

        public static bool Accepts(Material m)
        {
            return m != null && EbmIndirectAssets.VariantFor(m) != null;
        }

        public static int Add(Mesh mesh, int submesh, Material material, in Matrix4x4 objectToWorld,
            ShadowCastingMode shadows, int layer, in IndirectLodRange lod)
        {
            if (!Active || mesh == null) return -1;
            Material variant = EbmIndirectAssets.VariantFor(material);
            if (variant == null) return -1;
            // What the baked meshes already cover is refused, the caller keeps its own renderer.
            if (EbmIndirect.RefuseCovered(mesh, submesh, objectToWorld)) return -1;
            // An unset or infinite start height becomes float.MaxValue, the end height is
            // clamped at zero.
            float start = lod.StartHeight <= 0f || float.IsInfinity(lod.StartHeight) ? float.MaxValue : lod.StartHeight;
            float end = Mathf.Max(0f, lod.EndHeight);
            var key = EbmIndirect.BatchOf(mesh, submesh, variant, shadows, true, layer, uint.MaxValue,
                start, end, lod.Last);
            // Without a positive world size the sphere is all zero.
            Vector4 wsph = lod.WorldSize > 0f
                ? new Vector4(lod.ReferencePointWorld.x, lod.ReferencePointWorld.y, lod.ReferencePointWorld.z, lod.WorldSize)
                : Vector4.zero;
            int slot = EbmIndirect.AddInstance(key, objectToWorld, wsph, start, end);
            int id = IdNew(slot);
            // The instance is rolled back so no slot is left without a handle.
            if (id < 0) { EbmIndirect.RemoveInstance(slot); return -1; }
            return (EbmIndirect.Epoch << SlotBits) | (id & SlotMask);
        }

        public static void Remove(int handle)
        {
            int slot = IdSlot(handle);
            if (slot < 0) return;
            // This frees the id for reuse by a later Add.
            IdFree(handle & SlotMask);
            EbmIndirect.RemoveInstance(slot);
        }

        // Position and rotation only, the slot keeps its mesh, block flags and LOD state.
        public static void SetMatrix(int handle, in Matrix4x4 objectToWorld)
        {
            int slot = IdSlot(handle);
            if (slot < 0) return;
            EbmIndirect.MoveInstance(slot, objectToWorld);
        }
    }
}
