using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    // Prepare EBM's own graphics shaders once per world entry, as soon as the local player exists, so the first EBM
    // building does not pay for the shader compile when it first appears. Each supported shader (and its AlphaTest
    // variant, where the shader has that keyword) is rendered through Graphics.RenderMeshIndirect over a tiny triangle
    // for a few frames, with zeroed buffers bound for every property the shaders read.
    //
    // Independently of the warm-up, the first draw of each shader + keyword set is counted, the frame after it is timed
    // against the running frame time, and the counts are reported every 30 s when debug logging is on.
    internal static class EbmShaderWarm
    {
        internal static ConfigEntry<bool> Enabled;

        private const int WarmFrames = 3;

        private static int s_warmLeft = -1;                                   // -1 armed for a world, 0 spent, >0 frames left
        private static readonly List<Material> s_mats = new List<Material>();
        private static readonly HashSet<long> s_warmed = new HashSet<long>(); // keys of the materials of completed warm-ups

        // shader + keyword sets drawn so far in this world, and the frame of the latest first draw
        private static readonly HashSet<long> s_seen = new HashSet<long>();
        private static int s_firstUseFrame = -1;
        private static float s_avgDt = 0.016f;
        private static int w_first, w_firstWarmed, w_spikes;
        private static float w_worst;
        private static float s_nextSay;

        // zeroed buffers bound for the whole warm-up and released when it ends
        private static MaterialPropertyBlock s_props;
        private static readonly List<GraphicsBuffer> s_bufs = new List<GraphicsBuffer>();
        private static GraphicsBuffer s_args;
        private static Mesh s_tri;

        private static double s_warmMs;
        private static int s_rewarms, s_aborted, s_warmCount;

        private static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static void Bind(ConfigFile config)
        {
            Enabled = EbmConfigMove.Bind(config, "40 - Shaders", "WarmEbmShaders", true,
                "When you enter the world, EBM's own graphics shaders are prepared once, before the first building "
                + "that needs them appears, so that first appearance does not stutter. Nothing is drawn. Slightly "
                + "longer first second in the world.");
        }

        // -------- classification ----------------------------------------------------------------------------------

        // shader instance and enabled keyword set as one key
        private static long Key(Material m)
        {
            // 0 is reserved for "no key", and callers skip it.
            if (m == null || m.shader == null) return 0L;
            int k = 17;
            var kws = m.enabledKeywords;
            // XOR makes the hash independent of keyword order, so the same set always gives the
            // same key.
            for (int i = 0; i < kws.Length; i++) k ^= kws[i].name.GetHashCode();
            // The shader instance ID fills the high 32 bits and the keyword hash the low 32. The
            // cast to uint stops a negative hash from sign-extending over the ID. For example, ID
            // 5 with no keywords gives (5 << 32) | 17.
            return ((long)m.shader.GetInstanceID() << 32) | (uint)k;
        }

        internal static void NoteBatch(Material m)
        {
            long key = Key(m);
            if (key == 0L || !s_seen.Add(key)) return;
            w_first++;
            if (s_warmed.Contains(key)) w_firstWarmed++;
            s_firstUseFrame = Time.frameCount;
        }

        internal static void Frame(Camera cam)
        {
            float dt = Time.unscaledDeltaTime;
            if (s_firstUseFrame >= 0 && Time.frameCount == s_firstUseFrame + 1)
            {
                // This measures how far the frame after a first draw exceeds the running frame
                // time. For example, 30 ms against an average of 16 ms counts as a 14 ms spike.
                float ms = (dt - s_avgDt) * 1000f;
                if (ms > 5f) w_spikes++;
                if (ms > w_worst) w_worst = ms;
                s_firstUseFrame = -1;
            }
            else s_avgDt = Mathf.Lerp(s_avgDt, dt, 0.05f);
            // Reporting and spike timing run even when warm-up is off, so the two cases can be
            // compared.
            Say();
            if (!On || s_warmLeft == 0) return;
            if (s_warmLeft < 0)
            {
                if (Player.m_localPlayer == null) return;
                Begin();
                // Begin leaves s_warmLeft at 0 when there was nothing to warm.
                if (s_warmLeft <= 0) return;
            }

            var sw = Stopwatch.StartNew();
            // The bounds sit 2 units in front of the camera so the draw is not culled. The
            // 0.001-sized triangle keeps it out of sight.
            var bounds = new Bounds(cam.transform.position + cam.transform.forward * 2f, Vector3.one);
            foreach (var m in s_mats)
            {
                var rp = new RenderParams(m)
                {
                    motionVectorMode = MotionVectorGenerationMode.Camera,
                    worldBounds = bounds,
                    shadowCastingMode = ShadowCastingMode.On,
                    receiveShadows = true,
                    matProps = s_props
                };
                Graphics.RenderMeshIndirect(rp, s_tri, s_args, 1, 0);
            }
            s_warmMs += sw.Elapsed.TotalMilliseconds;
            // This runs for exactly WarmFrames frames, then releases everything.
            if (--s_warmLeft == 0) End(true);
        }

        private static GraphicsBuffer Zeros(int count, int stride)
        {
            var b = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, stride);
            // The size is count times stride in bytes, for example 1 × 96 = 96 for one instance.
            b.SetData(new byte[count * stride]); // a non-empty zero SetData, so the buffer is known initialised
            s_bufs.Add(b);
            return b;
        }

        // create the warm-up materials, the test triangle, its indirect arguments and the zeroed buffers; leaves the
        // warm-up spent if there is nothing to warm
        private static void Begin()
        {
            // The warm-up is marked spent first, so any early return below leaves it done for this
            // world rather than retrying every frame.
            s_warmLeft = 0;

            // capture shaders are skipped
            var shaders = BelriNia.EasyBake.Indirect.EbmIndirectAssets.OwnShaders;
            if (shaders == null) return;
            foreach (var sh in shaders)
            {
                if (sh == null || !sh.isSupported || (sh.name.IndexOf("Capture", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                AddMat(sh, false);
                // the AlphaTest variant, only for shaders that have the keyword
                if (sh.keywordSpace.FindKeyword("EBM_ALPHATEST").isValid) AddMat(sh, true);
            }

            if (s_mats.Count == 0) return;

            // the test geometry: one tiny triangle
            s_tri = new Mesh { name = "EBM warm-up", hideFlags = HideFlags.HideAndDontSave };
            s_tri.SetVertices(new List<Vector3> { Vector3.zero, Vector3.right * 0.001f, Vector3.up * 0.001f });
            s_tri.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up });
            s_tri.SetTangents(new List<Vector4> { new Vector4(1f, 0, 0, 1f), new Vector4(1f, 0, 0, 1f), new Vector4(1f, 0, 0, 1f) });
            s_tri.SetUVs(0, new List<Vector2> { Vector2.zero, Vector2.right, Vector2.up });
            s_tri.SetTriangles(new[] { 0, 1, 2 }, 0);
            s_args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 5, sizeof(uint));
            // These are the five indexed-indirect arguments: 3 indices, 1 instance, then start
            // index, base vertex and start instance, all 0.
            s_args.SetData(new uint[] { 3, 1, 0, 0, 0 });
            s_props = new MaterialPropertyBlock();

            // one zeroed instance, one unset visibility bit and four zeroed look entries
            s_props.SetBuffer("_EbmInstances", Zeros(1, 96));
            s_props.SetBuffer("_EbmVisible", Zeros(1, 4));
            s_props.SetInteger("_EbmVisibleBase", 0);
            s_props.SetBuffer("_EbmInstLooks", Zeros(4, 16));
            // grass: three zeroed rows, one unset visibility bit and an unset offset
            s_props.SetBuffer("_EbmGrassO2W", Zeros(3, 16));
            s_props.SetBuffer("_EbmGrassVisible", Zeros(1, 4));
            s_props.SetInteger("_EbmGrassBase", 0);
            // The first warm-up in the process is not counted as a re-warm.
            if (s_warmCount++ > 0) s_rewarms++;
            s_warmLeft = WarmFrames;
        }

        // a throw-away instanced material for the shader, optionally with the AlphaTest keyword enabled
        private static void AddMat(Shader sh, bool alphaTest)
        {
            var m = new Material(sh) { name = "EBM warm-up " + sh.name, enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            if (alphaTest) m.EnableKeyword("EBM_ALPHATEST");
            s_mats.Add(m);
        }

        // -------- teardown ----------------------------------------------------------------------------------------

        // record and report a completed warm-up, then destroy the warm-up materials and mesh and release its buffers
        private static void End(bool completed)
        {
            if (completed)
            {
                // Keys must be taken before the materials are destroyed below, because Key reads
                // the shader and keywords.
                foreach (var m in s_mats) s_warmed.Add(Key(m));
                EasyBakeLog.Info("[Warm] EBM's own shaders prepared: " + s_mats.Count + " shader + keyword set(s) over " + WarmFrames + " frames"
                    + " with real buffers bound, " + s_warmMs.ToString("0.0") + " ms on the main thread (nothing visible)"
                    + "; warm-ups this process " + s_warmCount + " (re-warms after a world change " + s_rewarms + ", cut short by a logout " + s_aborted + ")");
            }

            foreach (var m in s_mats) if (m != null) UnityEngine.Object.Destroy(m);
            s_mats.Clear();
            if (s_args != null) { s_args.Release(); s_args = null; }
            if (s_tri != null) { UnityEngine.Object.Destroy(s_tri); s_tri = null; }
            foreach (var b in s_bufs) if (b != null) b.Release();
            s_bufs.Clear();
            s_props = null;
        }

        // a running warm-up is counted as cut short and released, leftovers are released, and the warm-up is re-armed
        // for the next world
        internal static void ResetForWorld()
        {
            if (s_warmLeft > 0)
            {
                s_aborted++;
                End(false);
            }
            else if (s_mats.Count > 0 || s_bufs.Count > 0) End(false); // idempotent, releases shaders and buffers
            s_warmLeft = -1;
            s_warmMs = 0.0;
            // Clearing s_seen means first draws are counted again in each world. s_warmed is kept
            // across worlds.
            s_seen.Clear();
        }

        // -------- counts ------------------------------------------------------------------------------------------

        private static void Say()
        {
            float now = Time.unscaledTime;
            if (now < s_nextSay) return;
            // On the first call s_nextSay is 0, so nothing is logged and only the 30 s window
            // starts.
            if (s_nextSay > 0f && EasyBakeLog.DebugOn() && w_first > 0)
                EasyBakeLog.Debug("[Warm] 30 s: EBM shader + keyword sets drawn for the first time " + w_first
                    + " (" + w_firstWarmed + " warmed beforehand, " + (w_first - w_firstWarmed) + " not)"
                    + "; first-draw spikes over 5 ms " + w_spikes + ", worst " + w_worst.ToString("0.0")
                    + " ms over the running frame time; warm-up " + (On ? "on" : "off"));
            s_nextSay = now + 30f;
            // Counts reset every window, even when nothing was logged.
            w_first = w_firstWarmed = w_spikes = 0;
            w_worst = 0f;
        }
    }
}
