/*
 * Owns the GPU texture arrays that hold impostor views: each Pair has one albedo and one normal
 * DXT5 array, with one slice per kind id and each slice a square tile of 8x8 views. CheckSize
 * keeps the tile size in step with the sharpness setting. It creates the first pair over two
 * calls, and later builds a replacement Next while Current keeps drawing. Target tells renderers
 * which pair to fill. Upload copies prebuilt DXT5 data into a slice, growing the arrays when
 * needed, and TrySwap retires Current once Next covers every kind that is not refused.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace BelriNia.EasyBake.Far
{
    // The atlas arrays: an albedo and a normal 2D texture array, one slice per kind,
    // tiles of 8x8 views sized by the client's sharpness setting. A size change builds
    // Next while Current keeps drawing; TrySwap promotes Next.
    internal static class ImpostorAtlas
    {
        internal sealed class Pair
        {
            public Texture2DArray Albedo, Normal;
            public int Size;       // one tile, in texels, per the client sharpness
            public int Mips;
            public int Capacity;   // array depth, in slices (8-slice steps)
            /// <summary>
            /// Indexed by kind id; Grow and TrySwap read it to know which slices hold content.
            /// </summary>
            public bool[] Has;     // slices with uploaded content

            public void Destroy()
            {
                if (Albedo != null) UnityEngine.Object.Destroy(Albedo);
                if (Normal != null) UnityEngine.Object.Destroy(Normal);
                Albedo = Normal = null;
            }

            /// <summary>
            /// Estimates GPU memory as ImpostorDxt.Size for one top-level tile, times 4/3 for the
            /// mip chain, times two arrays, times the slice count. It reads zero once the arrays
            /// are destroyed.
            /// </summary>
            public long Bytes => Albedo == null ? 0 : ImpostorDxt.Size(Size, Size) * 4L / 3L * 2L * Capacity;
        }

        internal static Pair Current, Next;

        // One tile's resolution per view, by the client's sharpness setting:
        // Low 64, default 128, High 192, Ultra 256 px.
        internal static int PxPerView(ImpostorEngine.Sharpness s)
        {
            switch (s)
            {
                case ImpostorEngine.Sharpness.Ultra: return 16 * 16;
                case ImpostorEngine.Sharpness.High:  return 16 * 12;
                case ImpostorEngine.Sharpness.Low:   return 16 * 4;
                default:                             return 16 * 8;
            }
        }

        // Halving steps down to the 4x4 DXT block.
        internal static int MipsFor(int size)
        {
            int n = 0;
            // Counts levels while the edge is a multiple of 4, so every level stays whole DXT
            // blocks: 1024 gives 9 levels (1024 down to 4), while 1536 stops at 12 and gives 8.
            for (int s = size; s >= 4 && (s & 3) == 0; s >>= 1) n++;
            return n;
        }

        // New records render against Next while one exists.
        internal static Pair Target => Next ?? Current;

        private static readonly Stopwatch s_buildSw = new Stopwatch();
        private static Pair s_building;
        private static double s_buildMs1;

        // With no arrays yet, the first pair is created over two frames (albedo, then
        // normal). Afterwards a size change builds Next and dirties every kind.
        internal static void CheckSize(int kinds)
        {
            // A tile is eight views across, so High sharpness makes 192 x 8 = 1536 texels a side.
            int size = PxPerView(ImpostorEngine.SharpnessNow) * 8;
            if (Current == null)
            {
                // The first call, or one whose size differs from the half-built pair, allocates
                // only the albedo array and returns. The next call at the same size adds the
                // normal array and promotes the pair to Current.
                if (s_building == null || s_building.Size != size)
                {
                    // Two-frame create: a new size abandons the half-built pair.
                    s_building?.Destroy();
                    // Rounds the kind count up to a multiple of 8, with a minimum of 8: 13 kinds
                    // give 16 slices, and 0 kinds give 8.
                    int capacity = Math.Max(8, (kinds + 7) / 8 * 8);
                    s_buildSw.Restart();
                    s_building = new Pair
                    {
                        Size = size,
                        Mips = MipsFor(size),
                        Capacity = capacity,
                        Has = new bool[capacity],
                    };
                    s_building.Albedo = NewArray(size, s_building.Mips, capacity, false, "FarImpostorAlbedo");
                    s_buildMs1 = s_buildSw.Elapsed.TotalMilliseconds;
                    return;
                }
                s_buildSw.Restart();
                s_building.Normal = NewArray(size, s_building.Mips, s_building.Capacity, true, "FarImpostorNormal");
                Current = s_building;
                s_building = null;
                EasyBakeLog.Info("[FarImpostors] " + string.Format(
                    "atlas arrays {0} px, {1} mips, {2} slices ({3} MB), created over 2 frames on the main thread: albedo {4:0.0} ms, normal {5:0.0} ms",
                    size, Current.Mips, Current.Capacity, Current.Bytes / (1024 * 1024),
                    s_buildMs1, s_buildSw.Elapsed.TotalMilliseconds));
                return;
            }
            if (Current.Size == size)
            {
                // The setting has returned to Current's size, so any pending Next is dropped.
                if (Next != null) { Next.Destroy(); Next = null; }
                return;
            }
            // A Next of the right size is already being filled, so it is left alone.
            if (Next != null && Next.Size == size) return;
            Next?.Destroy();
            Next = Make(size, kinds);
            // Every kind is rendered again, because new records target Next while it exists.
            ImpostorKinds.MarkAllDirty("sharpness " + ImpostorEngine.SharpnessNow + " (" + size + " px atlases)");
        }

        private static Pair Make(int size, int kinds)
        {
            int capacity = Math.Max(8, (kinds + 7) / 8 * 8);
            var p = new Pair
            {
                Size = size,
                Mips = MipsFor(size),
                Capacity = capacity,
                Has = new bool[capacity],
            };
            var sw = Stopwatch.StartNew();
            p.Albedo = NewArray(size, p.Mips, capacity, false, "FarImpostorAlbedo");
            p.Normal = NewArray(size, p.Mips, capacity, true, "FarImpostorNormal");
            EasyBakeLog.Info("[FarImpostors] " + string.Format(
                "atlas arrays {0} px, {1} mips, {2} slices ({3} MB), created + uploaded in {4:0.0} ms on the main thread",
                size, p.Mips, capacity, p.Bytes / (1024 * 1024), sw.Elapsed.TotalMilliseconds));
            return p;
        }

        private static Texture2DArray NewArray(int size, int mips, int cap, bool linear, string name)
        {
            // Albedo uses the sRGB format; normals hold linear data, so they use UNorm.
            var fmt = linear ? GraphicsFormat.RGBA_DXT5_UNorm : GraphicsFormat.RGBA_DXT5_SRGB;
            var sw = Stopwatch.StartNew();
            var t = new Texture2DArray(size, size, cap, fmt,
                TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate, mips)
            {
                name = name,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 1,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The cost splits into the constructor and the first Apply (allocation and upload).
            double ctorMs = sw.Elapsed.TotalMilliseconds;
            // Apply with makeNoLongerReadable set to true uploads the array and frees its CPU-side
            // copy, without regenerating mips.
            t.Apply(false, true);
            EasyBakeLog.Info("[FarImpostors] " + string.Format(
                "atlas array '{0}' {1} px x {2}: constructor {3:0.0} ms, upload (Apply) {4:0.0} ms",
                name, size, cap, ctorMs, sw.Elapsed.TotalMilliseconds - ctorMs));
            return t;
        }

        // Grow the arrays in 8-slice steps, copying the uploaded slices over.
        internal static void Grow(Pair p, int kinds)
        {
            if (kinds <= p.Capacity) return;
            // For example, Upload to slice 8 with 8 slices calls Grow with 9, which rounds up to
            // 16.
            int cap = (kinds + 7) / 8 * 8;
            var albedo = NewArray(p.Size, p.Mips, cap, false, "FarImpostorAlbedo");
            var normal = NewArray(p.Size, p.Mips, cap, true, "FarImpostorNormal");
            // Only slices marked in Has are copied to the new arrays, and each copy moves every
            // mip of that slice.
            for (int i = 0; i < p.Capacity; i++)
                if (p.Has[i])
                {
                    Graphics.CopyTexture(p.Albedo, i, albedo, i);
                    Graphics.CopyTexture(p.Normal, i, normal, i);
                }
            // The old textures are destroyed only after the copies, and the Pair object itself is
            // kept, so existing references to it stay valid.
            p.Destroy();
            p.Albedo = albedo;
            p.Normal = normal;
            var has = new bool[cap];
            // The old flags carry over into the larger array, and the new slices start empty.
            Array.Copy(p.Has, has, p.Has.Length);
            p.Has = has;
            p.Capacity = cap;
            EasyBakeLog.Debug("[FarImpostors] " + string.Format(
                "atlas arrays grew to {0} slices ({1} MB)", cap, p.Bytes / (1024 * 1024)));
        }

        internal static void Upload(Pair p, int slice, byte[] albedo, byte[] normal)
        {
            // Growing first makes sure the slice exists before anything is copied into it.
            Grow(p, slice + 1);
            // Each byte array must be raw DXT5 data for a Size x Size texture with Mips levels, in
            // the form LoadRawTextureData reads.
            CopyIn(p.Albedo, slice, p.Size, p.Mips, albedo, false);
            CopyIn(p.Normal, slice, p.Size, p.Mips, normal, true);
            p.Has[slice] = true;
        }

        private static void CopyIn(Texture2DArray dst, int slice, int size, int mips, byte[] data, bool linear)
        {
            // A temporary texture stages the data on the GPU, and then each mip level is copied
            // into the array slice; the temporary is destroyed even if a step throws.
            var t = new Texture2D(size, size, TextureFormat.DXT5, mips, linear)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            try
            {
                t.LoadRawTextureData(data);
                t.Apply(false, true);
                for (int level = 0; level < mips; level++)
                    Graphics.CopyTexture(t, 0, level, dst, slice, level);
            }
            finally { UnityEngine.Object.Destroy(t); }
        }

        // Next goes live once every kind that is not refused has content on it.
        internal static bool TrySwap()
        {
            if (Next == null) return false;
            foreach (var k in ImpostorKinds.All)
            {
                if (k.State == ImpostorKinds.State.Refused) continue;
                // While any non-refused kind has an id beyond Next's capacity or a slice without
                // content, Current stays live.
                if (k.Id >= Next.Capacity || !Next.Has[k.Id]) return false;
            }
            // Current is destroyed only after every check has passed and the swap goes ahead.
            Current.Destroy();
            Current = Next;
            Next = null;
            EasyBakeLog.Debug("[FarImpostors] atlas arrays swapped to " + Current.Size + " px");
            return true;
        }

        internal static void Clear()
        {
            Current?.Destroy();
            Next?.Destroy();
            Next = null;
            Current = null;
        }
    }
}
