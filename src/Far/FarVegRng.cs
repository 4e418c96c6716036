using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// A copy of the engine's random generator that a worker thread may own: xorshift128 over four
    /// 32-bit words, seeded and stepped as UnityEngine.Random is, so it advances the same state and
    /// returns the same values. A struct: copies step on their own.
    /// </summary>
    internal struct FarVegRng
    {
        private uint s0, s1, s2, s3;

        internal static FarVegRng FromSeed(int seed)
        {
            // Each word after the first is the one before times 1812433253, plus 1.
            FarVegRng r = new FarVegRng();
            r.s0 = (uint)seed;
            r.s1 = r.s0 * 1812433253u + 1u;
            r.s2 = r.s1 * 1812433253u + 1u;
            r.s3 = r.s2 * 1812433253u + 1u;
            return r;
        }

        internal static FarVegRng FromState(int a, int b, int c, int d)
        {
            return new FarVegRng { s0 = (uint)a, s1 = (uint)b, s2 = (uint)c, s3 = (uint)d };
        }

        internal bool SameState(int a, int b, int c, int d)
        {
            return s0 == (uint)a && s1 == (uint)b && s2 == (uint)c && s3 == (uint)d;
        }

        internal void Words(out int a, out int b, out int c, out int d)
        {
            a = (int)s0; b = (int)s1; c = (int)s2; d = (int)s3;
        }

        /// <summary>One draw: the words shift down and the new last word is the result.</summary>
        internal uint NextU32()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        /// <summary>0 to 1 inclusive from the low 23 bits of one draw.</summary>
        internal float value { get { return (NextU32() & 0x7FFFFFu) / 8388607f; } }

        internal float Range(float min, float max) { return min + (max - min) * value; }

        /// <summary>max exclusive; equal ends draw nothing; a reversed range counts down from min.</summary>
        internal int Range(int min, int max)
        {
            if (min == max) return min;
            uint u = NextU32();
            return max > min ? (int)(min + (long)(u % (uint)((long)max - min))) : (int)(min - (long)(u % (uint)((long)min - max)));
        }

        /// <summary>Two draws: the angle first, then the radius (square root, so the disc fills evenly).</summary>
        internal Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * Mathf.PI, r = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(a) * r, (float)Math.Sin(a) * r);
            }
        }
    }

    /// <summary>
    /// Reads and writes the engine generator's four words, and proves once per session that
    /// FarVegRng gives the engine's own values; until it does, the replay uses UnityEngine.Random.
    /// </summary>
    internal static class FarVegRngSelfTest
    {
        private static readonly object s_lock = new object();
        private static int s_state; // 0 untested, 1 trusted, -1 refused

        internal static unsafe void ReadState(out int a, out int b, out int c, out int d)
        {
            // Random.State is the four words in order, 16 bytes.
            Random.State st = Random.state;
            int* w = (int*)&st;
            a = w[0]; b = w[1]; c = w[2]; d = w[3];
        }

        internal static unsafe void WriteState(FarVegRng f)
        {
            Random.State st = default(Random.State);
            int* w = (int*)&st;
            f.Words(out w[0], out w[1], out w[2], out w[3]);
            Random.state = st;
        }

        /// <summary>True once the comparison passed. The first read runs it (it touches the engine's
        /// global generator and puts the outer state back).</summary>
        internal static bool Trusted
        {
            get
            {
                if (s_state == 0) lock (s_lock) if (s_state == 0) s_state = Run() ? 1 : -1;
                return s_state > 0;
            }
        }

        private static bool Run()
        {
            Random.State outer = Random.state;
            string why = null;
            try
            {
                for (int seed = -3; seed < 4 && why == null; seed++)
                {
                    Random.InitState(seed * 7919 + 20261118);
                    FarVegRng f = FarVegRng.FromSeed(seed * 7919 + 20261118);
                    int a, b, c, d; ReadState(out a, out b, out c, out d);
                    if (!f.SameState(a, b, c, d)) { why = "seeding differs"; break; }
                    for (int i = 0; i < 64 && why == null; i++)
                    {
                        // Every call kind the replay makes, in turn.
                        switch (i & 3)
                        {
                            case 0: if (Random.value != f.value) why = "value differs"; break;
                            case 1: if (Random.Range(-30f, 30f) != f.Range(-30f, 30f)) why = "Range(float) differs"; break;
                            case 2: if (Random.Range(0, 360 + i) != f.Range(0, 360 + i)) why = "Range(int) differs"; break;
                            default: if (Random.insideUnitCircle != f.insideUnitCircle) why = "insideUnitCircle differs"; break;
                        }
                    }
                    ReadState(out a, out b, out c, out d);
                    if (why == null && !f.SameState(a, b, c, d)) why = "the states part";
                }
            }
            catch (Exception e) { why = e.GetType().Name + ": " + e.Message; }
            finally { Random.state = outer; }
            EasyBakeLog.Info(why == null
                ? "[FarVeg] RNG self-test passed: placement replays on a worker thread (FarVegRng)"
                : "[FarVeg] RNG self-test failed (" + why + "): placement replays on the main thread (UnityEngine.Random)");
            return why == null;
        }
    }
}
