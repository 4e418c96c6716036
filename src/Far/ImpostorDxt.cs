/*
 * Compresses an RGBA8 image into DXT5 blocks: 16 bytes for each 4×4 pixel block, in row-major
 * block order, written into dst from dstOffset. Encode copies each block's four pixel rows into a
 * 64-byte scratch buffer. It then writes the 8-byte alpha part, followed by the 8-byte colour
 * part. Size counts whole 4×4 blocks only.
 */
using System;

namespace BelriNia.EasyBake.Far
{
    internal static class ImpostorDxt
    {
        /// <summary>
        /// Example: 128×128 gives 32 × 32 × 16 = 16384 bytes.
        /// </summary>
        internal static int Size(int w, int h) { return (w / 4) * (h / 4) * 16; }

        internal static void Encode(byte[] rgba, int w, int h, byte[] dst, int dstOffset)
        {
            // One scratch block is reused for every block of the image.
            byte[] block = new byte[64];
            int n = dstOffset;
            for (int by = 0; by < h; by += 4)
            {
                for (int bx = 0; bx < w; bx += 4)
                {
                    for (int row = 0; row < 4; row++)
                        Buffer.BlockCopy(rgba, ((by + row) * w + bx) * 4, block, row * 16, 16);
                    EncodeAlpha(block, dst, n);
                    EncodeColour(block, dst, n + 8);
                    n += 16;
                }
            }
        }

        private static void EncodeAlpha(byte[] b, byte[] dst, int o)
        {
            int lo = 255, hi = 0;
            for (int px = 0; px < 16; px++)
            {
                int a = b[px * 4 + 3];
                if (a < lo) lo = a;
                if (a > hi) hi = a;
            }
            // Writing hi first makes alpha0 > alpha1, which selects DXT5's mode with eight levels
            // between the two endpoints.
            dst[o] = (byte)hi;
            dst[o + 1] = (byte)lo;

            ulong bits = 0;
            // A block of one alpha value keeps all its indices at 0, which means hi.
            if (hi > lo)
            {
                for (int px = 0; px < 16; px++)
                {
                    int a = b[px * 4 + 3];
                    // Level 0 is hi and level 7 is lo. DXT5 stores these as index 0 and index 1,
                    // with levels 1 to 6 becoming indices 2 to 7. Example: hi 255, lo 0 and a =
                    // 128 give a level of round(3.49) = 3, so index 4, which decodes to about 146.
                    int level = (int)Math.Round((hi - a) * 7.0 / (hi - lo));
                    int index = level == 7 ? 1 : level == 0 ? 0 : level + 1;
                    bits |= (ulong)index << (3 * px);
                }
            }
            // The 48 index bits, 3 for each of 16 pixels, are written as 6 little-endian bytes.
            for (int i = 0; i < 6; i++)
                dst[o + 2 + i] = (byte)(bits >> (8 * i));
        }

        private static void EncodeColour(byte[] b, byte[] dst, int o)
        {
            int r0 = 255, g0 = 255, b0 = 255, r1 = 0, g1 = 0, b1 = 0;
            for (int px = 0; px < 16; px++)
            {
                int r = b[px * 4], g = b[px * 4 + 1], bl = b[px * 4 + 2];
                if (r < r0) r0 = r;
                if (g < g0) g0 = g;
                if (bl < b0) b0 = bl;
                if (r > r1) r1 = r;
                if (g > g1) g1 = g;
                if (bl > b1) b1 = bl;
            }
            // Each endpoint moves a sixteenth of the channel's range inward. Example: a range of
            // 0..160 becomes 10..150.
            int ir = (r1 - r0) >> 4, ig = (g1 - g0) >> 4, ib = (b1 - b0) >> 4;
            r0 = Math.Min(255, r0 + ir); g0 = Math.Min(255, g0 + ig); b0 = Math.Min(255, b0 + ib);
            r1 = Math.Max(0, r1 - ir); g1 = Math.Max(0, g1 - ig); b1 = Math.Max(0, b1 - ib);

            ushort c0 = To565(r1, g1, b1), c1 = To565(r0, g0, b0);
            // Keeping c0 > c1 selects the four-colour mode. If the two are equal, every index
            // stays 0.
            if (c0 < c1) { ushort t = c0; c0 = c1; c1 = t; }

            dst[o] = (byte)c0; dst[o + 1] = (byte)(c0 >> 8);
            dst[o + 2] = (byte)c1; dst[o + 3] = (byte)(c1 >> 8);

            uint indices = 0;
            if (c0 != c1)
            {
                From565(c0, out int pr0, out int pg0, out int pb0);
                From565(c1, out int pr1, out int pg1, out int pb1);
                // The palette order follows the DXT index order: c0, c1, then 2/3 c0 + 1/3 c1,
                // then 1/3 c0 + 2/3 c1.
                int[] pal_r = { pr0, pr1, (2 * pr0 + pr1) / 3, (pr0 + 2 * pr1) / 3 };
                int[] pal_g = { pg0, pg1, (2 * pg0 + pg1) / 3, (pg0 + 2 * pg1) / 3 };
                int[] pal_b = { pb0, pb1, (2 * pb0 + pb1) / 3, (pb0 + 2 * pb1) / 3 };
                for (int px = 0; px < 16; px++)
                {
                    int r = b[px * 4], g = b[px * 4 + 1], bl = b[px * 4 + 2];
                    int best = 0, bestD = int.MaxValue;
                    for (int p = 0; p < 4; p++)
                    {
                        int dr = r - pal_r[p], dg = g - pal_g[p], db = bl - pal_b[p];
                        // The colour distance is weighted 3:4:2, so green counts the most.
                        int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                        if (d < bestD) { bestD = d; best = p; }
                    }
                    indices |= (uint)(best << (2 * px));
                }
            }
            dst[o + 4] = (byte)indices; dst[o + 5] = (byte)(indices >> 8);
            dst[o + 6] = (byte)(indices >> 16); dst[o + 7] = (byte)(indices >> 24);
        }

        private static ushort To565(int r, int g, int b)
        {
            // Each channel is scaled with rounding: 255 maps to 31 and 128 maps to 16 for 5 bits.
            return (ushort)((((r * 31 + 127) / 255) << 11) | (((g * 63 + 127) / 255) << 5) | ((b * 31 + 127) / 255));
        }
        private static void From565(ushort c, out int r, out int g, out int b)
        {
            int r5 = (c >> 11) & 31, g6 = (c >> 5) & 63, b5 = c & 31;
            // Bits are replicated into the low end, so 31 expands to 255 and 0 stays 0.
            r = (r5 << 3) | (r5 >> 2);
            g = (g6 << 2) | (g6 >> 4);
            b = (b5 << 3) | (b5 >> 2);
        }
    }
}
