/*
 * Step is meant to be called once a frame and is the only driver. It first lets the atlas resize
 * or swap, then drops a bake whose kind left the Baking state or whose target atlas changed. Then
 * it either begins the next queued kind (which may finish at once from the disk cache), renders
 * the next view, or encodes and uploads once every readback is back. All bake state lives in
 * static fields owned by the one kind in progress. s_gen rises on each new bake and each abandon,
 * so readback callbacks from an older bake drop their data.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Bakes the impostor atlases ImpostorEngine draws, one kind at a time and step-wise: each frame
    /// renders at most one view (a yaw column by an elevation row of the 8 x 8 tile) of the kind's
    /// parts into an albedo and a normal render texture, reads both back, and once every view has
    /// landed encodes the tile and its mips as DXT5 into the kind's atlas slice. A finished tile is
    /// kept in the far cache, so a later session reads it instead of baking.
    /// </summary>
    internal static class ImpostorBaker
    {
        private const string Bucket = "impostors";
        private const int Rows = 8;

        /// <summary>
        /// Running totals for reporting: SpentMs sums every Step, while WorstViewMs only counts
        /// steps that end with a kind still mid-bake, so a step that finishes a kind or loads it
        /// from the cache is not taken as a view.
        /// </summary>
        internal static double SpentMs, WorstViewMs;
        internal static int KindsBaked, FromCache;
        internal static bool Busy => s_kind != null;
        internal static string BakingName => s_kind != null ? s_kind.Name : "";

        private static ImpostorKinds.Kind s_kind;
        private static ImpostorAtlas.Pair s_pair;
        private static string s_key;
        /// <summary>
        /// s_view is the next view to render, s_landed how many readbacks came back (two per view),
        /// s_px the side of one view cell, s_size the tile side, and s_gen the bake generation that
        /// callbacks compare against.
        /// </summary>
        private static int s_view, s_landed, s_px, s_size, s_gen;
        private static byte[] s_albedo, s_normal;
        private static float[] s_areas;
        private static RenderTexture s_rtA, s_rtN;
        private static Material s_pack;
        private static CommandBuffer s_cb;
        private static readonly Stopwatch s_sw = new Stopwatch();

        internal static void Step()
        {
            s_sw.Restart();
            try { StepInner(); }
            finally
            {
                double ms = s_sw.Elapsed.TotalMilliseconds;
                SpentMs += ms;
                if (s_kind != null && ms > WorstViewMs) WorstViewMs = ms;
            }
        }

        private static void StepInner()
        {
            ImpostorAtlas.CheckSize(ImpostorKinds.Count);
            ImpostorAtlas.TrySwap();
            // Checked after CheckSize and TrySwap, so a resize or swap that changes the target
            // atlas drops the half-done bake instead of finishing it into the old atlas.
            if (s_kind != null && (s_kind.State != ImpostorKinds.State.Baking || s_pair != ImpostorAtlas.Target)) Abandon();
            if (s_kind == null && !Begin()) return;
            int views = ImpostorKinds.Views * Rows;
            // One view per call; after the last render the kind waits, with calls doing nothing,
            // until all readbacks have landed, two per view.
            if (s_view < views) { Render(s_view++); return; }
            // Failed readbacks still count in s_landed, so the kind finishes with those cells left
            // zero rather than waiting forever.
            if (s_landed >= views * 2) Finish();
        }

        private static bool Begin()
        {
            ImpostorAtlas.Pair pair = ImpostorAtlas.Target;
            ImpostorKinds.Kind k = pair != null ? ImpostorKinds.NextToBake() : null;
            // With no atlas target, nothing queued or the pack shader not loaded yet, no bake
            // starts.
            if (k == null || ImpostorAssets.Pack == null) return false;
            bool pending = false;
            string sig = ImpostorEngine.CacheOnDisk ? ImpostorKinds.DiskSignatureOf(k, out pending) : null;
            // A texture hash still on its way: the kind waits for it.
            if (pending) return false;
            // With no signature (disk caching off or none given), the key stays null and the tile
            // is neither read from nor written to the cache.
            s_key = sig != null ? ImpostorDiskCache.Key("impostor-v1", sig, pair.Size, pair.Mips) : null;
            s_kind = k; s_pair = pair;
            k.State = ImpostorKinds.State.Baking;
            byte[] data;
            // A cache hit uploads through Load and Done, which clears s_kind again, so this
            // returns false and the next Step picks another kind.
            if (s_key != null && ImpostorDiskCache.TryRead(Bucket, s_key, out data) && Load(data)) { FromCache++; return false; }
            s_size = pair.Size;
            // Each view gets an s_px cell; a 1024 tile with 8 yaw columns gives 128-pixel cells,
            // and 8 rows of them fill the tile height.
            s_px = s_size / ImpostorKinds.Views;
            s_albedo = new byte[s_size * s_size * 4];
            s_normal = new byte[s_size * s_size * 4];
            s_areas = new float[ImpostorKinds.Views];
            s_view = s_landed = 0;
            // A new generation, so readbacks still in flight from an earlier bake are ignored.
            s_gen++;
            // Both targets share one side, so checking one is enough; they are rebuilt only when
            // the cell size changes.
            if (s_rtA == null || s_rtA.width != s_px)
            {
                Destroy();
                s_rtA = new RenderTexture(s_px, s_px, 24, RenderTextureFormat.ARGB32) { name = "EBM impostor bake albedo", hideFlags = HideFlags.HideAndDontSave };
                s_rtN = new RenderTexture(s_px, s_px, 24, RenderTextureFormat.ARGB32) { name = "EBM impostor bake normal", hideFlags = HideFlags.HideAndDontSave };
            }
            if (s_pack == null) s_pack = new Material(ImpostorAssets.Pack) { hideFlags = HideFlags.HideAndDontSave };
            if (s_cb == null) s_cb = new CommandBuffer { name = "EBM impostor bake" };
            return true;
        }

        // One view: yaw by column, elevation by row (0 level to 90 degrees overhead), orthographic
        // around the kind's bounds.
        private static void Render(int view)
        {
            ImpostorKinds.Kind k = s_kind;
            int col = view % ImpostorKinds.Views, row = view / ImpostorKinds.Views;
            // Pitch steps from 0 at row 0 to 90 degrees at row 7, about 12.9 degrees a row; yaw
            // steps 360 / Views per column.
            Quaternion rot = Quaternion.Euler(row * 90f / (Rows - 1), col * 360f / ImpostorKinds.Views, 0f);
            float r = Mathf.Max(0.01f, k.Radius);
            // The eye sits 2r back from the bounds centre, and the orthographic box spans plus or
            // minus r sideways with a 4r far plane, so the whole radius-r sphere, lying r to 3r
            // away, fits in view.
            Vector3 eye = k.Bounds.center - rot * Vector3.forward * (r * 2f);
            // The -1 z scale before inverting gives Unity's view convention, where the camera
            // looks down negative z.
            Matrix4x4 viewM = Matrix4x4.TRS(eye, rot, new Vector3(1f, 1f, -1f)).inverse;
            Matrix4x4 proj = Matrix4x4.Ortho(-r, r, -r, r, 0.01f, r * 4f);
            for (int pass = 0; pass < 2; pass++)
            {
                RenderTexture rt = pass == 0 ? s_rtA : s_rtN;
                s_cb.Clear();
                s_cb.SetRenderTarget(rt);
                s_cb.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f));
                s_cb.SetViewProjectionMatrices(viewM, proj);
                foreach (ImpostorKinds.Part p in k.Parts)
                    for (int sub = 0; sub < p.Mesh.subMeshCount && sub < p.Materials.Length; sub++)
                        if (p.Materials[sub] != null) s_cb.DrawMesh(p.Mesh, p.ToRoot, pass == 0 ? p.Materials[sub] : s_pack, sub);
                Graphics.ExecuteCommandBuffer(s_cb);
                // Copied into locals so the callback keeps this view's generation, buffer and cell
                // after the statics move on.
                int gen = s_gen;
                byte[] into = pass == 0 ? s_albedo : s_normal;
                bool albedo = pass == 0;
                AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req => Landed(req, gen, into, col, row, albedo));
            }
        }

        private static void Landed(AsyncGPUReadbackRequest req, int gen, byte[] into, int col, int row, bool albedo)
        {
            // A readback from an abandoned or earlier bake is dropped before it touches the
            // counters or buffers of the current one.
            if (gen != s_gen) return;
            s_landed++;
            if (req.hasError) return;
            NativeArray<byte> d = req.GetData<byte>();
            int px = s_px, covered = 0;
            for (int y = 0; y < px && (y + 1) * px * 4 <= d.Length; y++)
            {
                // The cell's first byte: row row and column col of px-pixel cells in a tile s_size
                // pixels wide at 4 bytes a pixel; rows are copied only while the readback holds
                // them.
                int dst = ((row * px + y) * s_size + col * px) * 4;
                for (int x = 0; x < px * 4; x++) into[dst + x] = d[y * px * 4 + x];
                // Coverage counts albedo pixels with alpha above 127; as a share of the 2r by 2r
                // view square it gives the area, so half covered at r = 5 gives 0.5 × 4 × 25 = 50.
                if (albedo) for (int x = 0; x < px; x++) if (d[(y * px + x) * 4 + 3] > 127) covered++;
            }
            // The silhouette area of a level view, in square metres of the kind's box.
            if (albedo && row == 0) s_areas[col] = covered / (float)(px * px) * 4f * s_kind.Radius * s_kind.Radius;
        }

        private static void Finish()
        {
            byte[] a = Encode(s_albedo, s_size, s_pair.Mips), n = Encode(s_normal, s_size, s_pair.Mips);
            if (s_key != null)
            {
                // The cache record is the albedo chain, then the normal chain of the same length,
                // then one float per yaw column; Load expects exactly this layout.
                byte[] data = new byte[a.Length * 2 + s_areas.Length * 4];
                Buffer.BlockCopy(a, 0, data, 0, a.Length);
                Buffer.BlockCopy(n, 0, data, a.Length, n.Length);
                Buffer.BlockCopy(s_areas, 0, data, a.Length * 2, s_areas.Length * 4);
                ImpostorDiskCache.Write(Bucket, s_key, data);
            }
            Done(a, n, s_areas);
        }

        // A cached tile: both mip chains then the areas.
        private static bool Load(byte[] data)
        {
            // Encode with null gives only the chain's length, so a record of any other size, such
            // as from another atlas size or mip count, is refused and the kind is baked anew.
            int chain = Encode(null, s_pair.Size, s_pair.Mips).Length;
            if (data == null || data.Length != chain * 2 + ImpostorKinds.Views * 4) return false;
            byte[] a = new byte[chain], n = new byte[chain];
            float[] areas = new float[ImpostorKinds.Views];
            Buffer.BlockCopy(data, 0, a, 0, chain);
            Buffer.BlockCopy(data, chain, n, 0, chain);
            Buffer.BlockCopy(data, chain * 2, areas, 0, areas.Length * 4);
            Done(a, n, areas);
            return true;
        }

        private static void Done(byte[] albedo, byte[] normal, float[] areas)
        {
            ImpostorKinds.Kind k = s_kind;
            ImpostorAtlas.Upload(s_pair, k.Id, albedo, normal);
            k.Areas = areas;
            k.HasSlice = true;
            k.Dirty = false;
            k.State = ImpostorKinds.State.Ready;
            KindsBaked++;
            // LookRevision and KindsChanged tell the drawing side that a kind's slice changed.
            ImpostorKinds.LookRevision++;
            ImpostorDraw.KindsChanged();
            s_kind = null; s_pair = null;
            s_albedo = s_normal = null;
        }

        /// <summary>The DXT5 mip chain of an RGBA tile (box-filtered halvings); null rgba gives a zeroed chain of the right size.</summary>
        private static byte[] Encode(byte[] rgba, int size, int mips)
        {
            int total = 0;
            // The chain length sums the DXT5 size of each level, halving the side each time.
            for (int m = 0, s = size; m < mips; m++, s >>= 1) total += ImpostorDxt.Size(s, s);
            byte[] dst = new byte[total];
            if (rgba == null) return dst;
            int off = 0;
            for (int m = 0, s = size; m < mips; m++, s >>= 1)
            {
                if (m > 0)
                {
                    byte[] half = new byte[s * s * 4];
                    for (int y = 0; y < s; y++)
                        for (int x = 0; x < s; x++)
                            for (int c = 0; c < 4; c++)
                            {
                                int i = ((y * 2) * s * 2 + x * 2) * 4 + c, w = s * 2 * 4;
                                // Each texel averages a 2 × 2 block, with +2 rounding to nearest:
                                // 10, 11, 12 and 13 give (46 + 2) / 4 = 12.
                                half[(y * s + x) * 4 + c] = (byte)((rgba[i] + rgba[i + 4] + rgba[i + w] + rgba[i + w + 4] + 2) / 4);
                            }
                    rgba = half;
                }
                ImpostorDxt.Encode(rgba, s, s, dst, off);
                off += ImpostorDxt.Size(s, s);
            }
            return dst;
        }

        // The kind goes back to the queue; late readbacks of its views are ignored.
        private static void Abandon()
        {
            // Only a kind still marked Baking goes back to Queued; a kind whose state was changed
            // elsewhere keeps it.
            if (s_kind != null && s_kind.State == ImpostorKinds.State.Baking) s_kind.State = ImpostorKinds.State.Queued;
            s_kind = null; s_pair = null;
            s_albedo = s_normal = null;
            s_gen++;
        }

        private static void Destroy()
        {
            if (s_rtA != null) { s_rtA.Release(); UnityEngine.Object.Destroy(s_rtA); }
            if (s_rtN != null) { s_rtN.Release(); UnityEngine.Object.Destroy(s_rtN); }
            s_rtA = s_rtN = null;
        }

        /// <summary>Stops any bake and frees the bake targets.</summary>
        internal static void Release()
        {
            Abandon();
            Destroy();
            if (s_pack != null) UnityEngine.Object.Destroy(s_pack);
            s_pack = null;
            s_cb?.Release();
            s_cb = null;
        }
    }
}
