/*
 * Publishes the water shader globals that FiresTossinShade would otherwise write, and only while
 * that plugin is absent. Tick is the per-frame entry point: it checks for the plugin once, writes
 * the caustic day mask from the sun's direction and colour, and then hands off to Shore.Tick.
 * Shore bakes a 96x96 grid around the player over several frames, taking ground height from
 * WorldGenerator and, through reflection, Vedr's surface offset and tide field. It then publishes
 * the result as textures plus a centre and extent. The baked wave values also stay on the CPU, so
 * TrySampleWave can give the same ease-off at any world point.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

// Own what FiresTossinShade does for Valheim's water shaders when it isn't there:
//
// * The caustic day mask (_FiresCausticDayMask), from the sun's height and colour.
// * The shore field: depth, wave ease-off and fog blend around the player, plus Vedr's tide/river field
//   where Vedr answers. Shallow waves ease off, and without it the full wave height carries up the sand.
//
// Nothing is set while FiresTossinShade is loaded: it writes them itself.
namespace BelriNia.EasyBake
{
    internal static class EbmFtsGlobals
    {
        /// <summary>
        /// Null until Bind runs; Shore.Tick treats null the same as the setting being off.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> ShoreOn;


        internal static void Bind(BepInEx.Configuration.ConfigFile c)
        {
            ShoreOn = EbmConfigMove.Bind(c, "43 - Water - Foam & Shore", "Shore Field", true,
                "Needs [40 - Shaders] WaterShader = true. The water knows where the shore is: waves ease off in shallow water (as the"
              + " game's own swim surface does), shallow water takes its shallow colour, and the sea fog stays over the sea. Without it"
              + " the waves stay full right up to the beach. EBM's own copy of what FiresTossinShade did; while FiresTossinShade is"
              + " installed it keeps doing it.");
        }

        /// <summary>
        /// Null means the check has not run yet; after the first read of FtsLoaded the answer is
        /// cached for the rest of the session.
        /// </summary>
        static bool? s_fts;
        static bool FtsLoaded
        {
            get
            {
                // The plugin counts as present if BepInEx lists its plugin id or if its shore
                // field type resolves by assembly-qualified name, so either sign alone is enough.
                if (!s_fts.HasValue)
                    s_fts = Chainloader.PluginInfos.ContainsKey("com.Fire.FiresTossinShade")
                         || Type.GetType("VerdantsAscent.Water.Core.FiresShoreField, FiresTossinShade") != null;
                return s_fts.Value;
            }
        }
        /// <summary>
        /// Shared by both branches of Tick, so exactly one of the two status messages is logged,
        /// whichever applies on the first call.
        /// </summary>
        static bool s_said;

        internal static void Tick()
        {
            // When the plugin is present, nothing at all is written, not even a reset, so its own
            // values stay in place.
            if (FtsLoaded)
            {
                if (!s_said)
                {
                    s_said = true;
                    EasyBakeLog.Info("[FtsGlobals] FiresTossinShade is installed: it keeps writing the shore field, caustic day mask,"
                                    + " terrain season globals; EBM writes none of them");
                }
                return;
            }

            if (!s_said)
            {
                s_said = true;
                EasyBakeLog.Info("[FtsGlobals] FiresTossinShade is not installed: EBM writes the shore field, caustic day mask, its"
                                + " shaders read (1.2.461: no footprint stamp, Vedr owns trails)");
            }

            // The two writers are guarded separately, so an exception in the day mask does not
            // stop the shore field, and each failure is only logged at debug level.
            try { DayMask(); }
            catch (Exception e) { EasyBakeLog.Debug("[FtsGlobals] day mask: " + e.Message); }
            try { Shore.Tick(); }
            catch (Exception e) { EasyBakeLog.Debug("[FtsGlobals] shore field: " + e.Message); }
        }

        // The day's strength of the caustic mask: gone when the sun is down, full by day, dimmed a
        // little by a dim sun. Cheap enough to write per frame.
        static readonly int P_Day = Shader.PropertyToID("_FiresCausticDayMask");
        /// <summary>
        /// Read back as a shader global rather than computed here, so the mask follows whatever sun
        /// colour was last set globally.
        /// </summary>
        static readonly int P_Sun = Shader.PropertyToID("_SunColor");

        static void DayMask()
        {
            var env = EnvMan.instance;
            // With no EnvMan yet, the mask stays at full strength (1).
            float day = 1f;
            if (env != null)
            {
                // Only the downward part of the sun direction counts; a direction with positive y
                // gives 0 here, and so a mask of 0.
                float dimness = Mathf.Clamp01(-env.GetSunDirection().y);
                float up = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.06f, 0.35f, dimness));
                Color sun = Shader.GetGlobalColor(P_Sun);
                // Rec. 601 luma of the sun colour, divided by 0.8 so any colour with luma of 0.8
                // or more counts as full. Example: -y = 0.2 gives InverseLerp 0.483, SmoothStep
                // about 0.47, and a white sun gives luma 1, clamped to 1, so the mask is about
                // 0.47.
                day = up * Mathf.Clamp01((sun.r * 0.299f + sun.g * 0.587f + sun.b * 0.114f) / 0.8f);
            }
            Shader.SetGlobalFloat(P_Day, day);
        }

        // The shore field around the player, baked a few texels per frame and swapped in once done.
        internal static class Shore
        {
            /// <summary>
            /// Texels per side. Together with Extent, each texel covers 2048 / 96, about 21.3 m.
            /// </summary>
            const int N = 96;
            /// <summary>
            /// Half-width in metres: the grid spans 2048 m centred on the snapped bake centre.
            /// </summary>
            const float Extent = 1024f;
            /// <summary>
            /// Depth in metres at which waves reach full height (red channel 1); shallower water
            /// scales down linearly.
            /// </summary>
            const float WaveFullDepth = 10f;
            const float DepthForDark = 8f;
            const float FogBlend = 96f;
            /// <summary>
            /// Time per frame the bake may spend, checked between texels, so one slow texel can run
            /// past it.
            /// </summary>
            const float BudgetMs = 0.5f;
            /// <summary>
            /// Smallest change in the global tide offset that asks for a rebake, and only if
            /// TideMinSec has passed since the last tide-driven bake.
            /// </summary>
            const float TideRebake = 0.25f;
            const float TideMinSec = 30f;

            static Texture2D s_tex;
            static Color[] s_px;
            static float[] s_depth;
            static float[] s_dist;
            static bool[] s_water;
            static bool s_baking;
            /// <summary>
            /// Set once the first bake completes and never cleared. From then on, the live texture
            /// and centre are published every frame while the shore field is active.
            /// </summary>
            static bool s_hasLive;
            static Vector2 s_bakeC;
            static Vector2 s_liveC;
            static int s_row;
            static int s_x;
            static float s_bakeTide;
            static float s_liveTide;
            static int s_bakes;
            /// <summary>
            /// CPU copy of the red channel for TrySampleWave. It is replaced as a whole new array
            /// on each completion, so a reader never sees a half-baked grid.
            /// </summary>
            static float[] s_liveWave;
            static Vector2 s_twinC;
            /// <summary>
            /// Tracks whether P_On was last written as 1, so standing down clears it once instead
            /// of every frame.
            /// </summary>
            static bool s_liveOn;
            static bool s_shoreSaid;
            static Texture2D s_fieldTex;
            static Color[] s_fieldPx;
            static bool s_bakeFieldOk;
            static bool s_liveFieldOk;
            static bool s_tideLooked;
            static MethodInfo s_tideGet;
            static PropertyInfo s_revProp;
            static bool s_vedrLooked;
            static MethodInfo s_vedrGet;

            static readonly int P_Tex = Shader.PropertyToID("_FiresShoreField");
            static readonly int P_Center = Shader.PropertyToID("_FiresShoreFieldCenter");
            static readonly int P_Ext = Shader.PropertyToID("_FiresShoreFieldExtent");
            static readonly int P_On = Shader.PropertyToID("_FiresShoreFieldOn");
            static readonly int P_Tide = Shader.PropertyToID("_FiresTideOffset");
            static readonly int P_FieldOn = Shader.PropertyToID("_FiresTideRiverFieldOn");
            static readonly int P_FieldTex = Shader.PropertyToID("_FiresTideRiverField");
            /// <summary>
            /// Starts far in the past so the first tide change passes the TideMinSec check.
            /// </summary>
            static float s_lastTideBake = -999f;
            static readonly Stopwatch s_sw = new Stopwatch();
            /// <summary>
            /// Sentinel different from the 0 that VedrSurfaceRevision returns when Vedr is absent.
            /// </summary>
            static int s_bakeRev = int.MinValue;
            static int s_liveRev = int.MinValue;
            /// <summary>
            /// Reused argument arrays for reflective calls. Invoke writes the by-ref outputs back
            /// into slots 2 and 3, which the callers read after the call.
            /// </summary>
            static readonly object[] s_tideArgs = new object[4];
            static readonly object[] s_args = new object[3];

            internal static void Tick()
            {
                var player = Player.m_localPlayer;
                // Any missing condition (setting off, EBM water shader inactive, no world
                // generator, no local player) stands the field down for this frame. A bake in
                // progress keeps its position and resumes when the conditions return.
                if (ShoreOn == null || !ShoreOn.Value || !EbmWater.Active || WorldGenerator.instance == null || player == null)
                {
                    if (s_liveOn)
                    {
                        Shader.SetGlobalFloat(P_On, 0f);
                        s_liveOn = false;
                    }
                    if (ShoreOn != null && ShoreOn.Value && !EbmWater.Active && !s_shoreSaid)
                    {
                        s_shoreSaid = true;
                        EasyBakeLog.Info("[Water] Shore Field stands down: it needs [40 - Shaders] WaterShader = true (only EBM's water shader reads it)");
                    }
                    return;
                }

                Vector3 pos = player.transform.position;
                var here = new Vector2(pos.x, pos.z);
                float tide = Shader.GetGlobalFloat(P_Tide);
                // A tide change triggers a rebake only if it exceeds TideRebake and the last
                // tide-driven bake is more than TideMinSec old. A change in Vedr's surface
                // revision, checked next, skips both limits.
                bool tideMoved = s_hasLive && Mathf.Abs(tide - s_liveTide) > TideRebake && Time.time - s_lastTideBake > TideMinSec;
                if (s_hasLive && VedrSurfaceRevision() != s_liveRev)
                    tideMoved = true;

                // The player may move 0.35 of the half-width (358.4 m) from the live centre before
                // a new bake starts, so the bake finishes well before the player reaches the edge.
                float rebakeAt = Extent * 0.35f;
                // A new bake never starts while one is running, so a bake that has fallen behind
                // finishes at its old centre first.
                if (!s_baking && (!s_hasLive || tideMoved || (here - s_liveC).sqrMagnitude > rebakeAt * rebakeAt))
                {
                    if (tideMoved)
                        s_lastTideBake = Time.time;
                    // The centre snaps to whole texels. Example: x = 1000 gives 1000 / 21.33 =
                    // 46.875, which rounds to 47, so the centre is at 1002.67 m. Small shifts then
                    // land on the same texel grid.
                    float snap = Extent * 2f / N;
                    Begin(new Vector2(Mathf.Round(here.x / snap) * snap, Mathf.Round(here.y / snap) * snap), tide);
                }
                // Stepping before publishing means a bake that completes this frame is published
                // in the same frame.
                if (s_baking)
                    Step();

                if (s_hasLive)
                {
                    Shader.SetGlobalTexture(P_Tex, s_tex);
                    Shader.SetGlobalVector(P_Center, new Vector4(s_liveC.x, 0f, s_liveC.y, 0f));
                    Shader.SetGlobalFloat(P_Ext, Extent);
                    Shader.SetGlobalFloat(P_On, 1f);
                    // The tide texture is bound only after a bake where Vedr answered; otherwise
                    // the flag below tells shaders to ignore it.
                    if (s_liveFieldOk)
                        Shader.SetGlobalTexture(P_FieldTex, s_fieldTex);
                    Shader.SetGlobalFloat(P_FieldOn, s_liveFieldOk ? 1f : 0f);
                    s_liveOn = true;
                }
            }

            static void Begin(Vector2 c, float tide)
            {
                // Textures and buffers are created on the first bake and reused after that. Both
                // textures use linear colour space (last constructor argument), so the values
                // reach shaders unconverted.
                if (s_tex == null)
                {
                    var tex = new Texture2D(N, N, TextureFormat.RGBA32, false, true);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    tex.name = "EbmShoreField";
                    s_tex = tex;
                    s_px = new Color[N * N];
                    s_depth = new float[N * N];
                    s_dist = new float[N * N];
                    s_water = new bool[N * N];
                }
                if (s_fieldTex == null)
                {
                    var field = new Texture2D(N, N, TextureFormat.RGHalf, false, true);
                    field.wrapMode = TextureWrapMode.Clamp;
                    field.filterMode = FilterMode.Bilinear;
                    field.name = "EbmTideRiverField";
                    s_fieldTex = field;
                    s_fieldPx = new Color[N * N];
                }
                // Cursor and flags reset for a fresh pass; the live texture keeps its previous
                // contents until Complete uploads the new one.
                s_baking = true;
                s_bakeC = c;
                s_row = 0;
                s_x = 0;
                s_bakeTide = tide;
                s_bakeFieldOk = false;
                // The revision is taken at the start of the bake, so a Vedr change during the bake
                // still differs from s_liveRev later and triggers another bake.
                s_bakeRev = VedrSurfaceRevision();
            }

            // At least one texel per call, then as many as fit in the frame's budget.
            static void Step()
            {
                float texel = Extent * 2f / N;
                // Centre of the first texel: -1024 + 10.67 = -1013.33 m from the bake centre.
                float first = -Extent + texel * 0.5f;
                var wg = WorldGenerator.instance;
                s_sw.Restart();
                bool once = true;
                // The `once` flag guarantees progress even when the stopwatch already reads past
                // the budget. Rows run along world z, columns along world x.
                while (s_row < N && (once || s_sw.Elapsed.TotalMilliseconds < BudgetMs))
                {
                    once = false;
                    int row = s_row, col = s_x;
                    // The cursor advances before the texel is computed, so the saved row and
                    // column still address the texel being baked.
                    if (++s_x >= N)
                    {
                        s_x = 0;
                        s_row++;
                    }
                    float wx = s_bakeC.x + first + col * texel;
                    float wz = s_bakeC.y + first + row * texel;
                    float ground = wg.GetHeight(wx, wz);
                    // 30 m is the game's sea level.
                    float surface = 30f + (VedrOffset(wx, wz, out float off) ? off : s_bakeTide);
                    // Above-ground water depth, floored at 0; a texel counts as water only when
                    // deeper than 5 cm.
                    float depth = Mathf.Max(0f, surface - ground);
                    int i = row * N + col;
                    s_depth[i] = depth;
                    s_water[i] = depth > 0.05f;
                    if (VedrTideField(wx, wz, out float influence, out float raise))
                    {
                        s_fieldPx[i] = new Color(influence, raise, 0f, 1f);
                        s_bakeFieldOk = true;
                    }
                    else
                    {
                        // Neutral value where Vedr does not answer: full influence (1) and no
                        // raise (0).
                        s_fieldPx[i] = new Color(1f, 0f, 0f, 1f);
                    }
                }
                if (s_row < N)
                    return;
                Complete(texel);
            }

            static void Complete(float texelM)
            {
                // Chamfer weights in metres: orthogonal neighbours cost one texel, diagonals √2
                // texels.
                float side = texelM;
                float diag = texelM * 1.4142137f;
                // Dry texels seed the distance at 0; water texels start effectively infinite. If
                // the grid has no dry texel, distances stay at 1e9 and the blue channel clamps to
                // 1.
                for (int i = 0; i < N * N; i++)
                    s_dist[i] = s_water[i] ? 1e9f : 0f;

                // Two-pass chamfer distance from each water texel to the nearest dry one.
                for (int y = 0; y < N; y++)
                {
                    for (int x = 0; x < N; x++)
                    {
                        int i = y * N + x;
                        float d = s_dist[i];
                        if (x > 0)
                            d = Mathf.Min(d, s_dist[i - 1] + side);
                        if (y > 0)
                            d = Mathf.Min(d, s_dist[i - N] + side);
                        if (x > 0 && y > 0)
                            d = Mathf.Min(d, s_dist[i - N - 1] + diag);
                        if (x < N - 1 && y > 0)
                            d = Mathf.Min(d, s_dist[i - N + 1] + diag);
                        s_dist[i] = d;
                    }
                }
                // The reverse pass propagates from the opposite neighbours; after both passes each
                // water texel holds its approximate distance to the nearest dry texel.
                for (int y = N - 1; y >= 0; y--)
                {
                    for (int x = N - 1; x >= 0; x--)
                    {
                        int i = y * N + x;
                        float d = s_dist[i];
                        if (x < N - 1)
                            d = Mathf.Min(d, s_dist[i + 1] + side);
                        if (y < N - 1)
                            d = Mathf.Min(d, s_dist[i + N] + side);
                        if (x < N - 1 && y < N - 1)
                            d = Mathf.Min(d, s_dist[i + N + 1] + diag);
                        if (x > 0 && y < N - 1)
                            d = Mathf.Min(d, s_dist[i + N - 1] + diag);
                        s_dist[i] = d;
                    }
                }

                var wave = new float[N * N];
                for (int i = 0; i < N * N; i++)
                {
                    // Channels: red is the wave ease-off (depth / 10), green is depth / 8 for the
                    // shallow colour, and blue is the distance to shore / 96 for the fog blend,
                    // zero on dry texels. Example: 5 m deep water gives red 0.5 and green 0.625.
                    float w = s_water[i] ? Mathf.Clamp01(s_depth[i] / WaveFullDepth) : 0f;
                    s_px[i] = new Color(w, Mathf.Clamp01(s_depth[i] / DepthForDark),
                                        s_water[i] ? Mathf.Clamp01(s_dist[i] / FogBlend) : 0f, 1f);
                    // Rounded to the 1/255 steps that an RGBA32 channel stores, so CPU samples
                    // match what the shader reads.
                    wave[i] = Mathf.Round(w * 255f) / 255f;
                }
                s_tex.SetPixels(s_px);
                s_tex.Apply(false, false);
                // When no texel got a tide answer, the old tide texture is not overwritten, and
                // the flag published as 0 hides it.
                if (s_bakeFieldOk)
                {
                    s_fieldTex.SetPixels(s_fieldPx);
                    s_fieldTex.Apply(false, false);
                }
                // Logs only when the tide field turns on or off between bakes, not on every bake.
                if (s_bakeFieldOk != s_liveFieldOk)
                    EasyBakeLog.Info("[FtsGlobals] tide/river field " + (s_bakeFieldOk
                        ? "on: inland water is drawn at Vedr's shaped tide (VedrApi.TryTideFieldAt), as swimming, boats and fish use it"
                        : "off: Vedr's tide field isn't answering (no Vedr, or its sea is off); the drawn tide is uniform"));

                // All live state switches together here, after both uploads, so the published
                // centre and the texture contents always belong to the same bake.
                s_liveFieldOk = s_bakeFieldOk;
                s_liveRev = s_bakeRev;
                s_liveWave = wave;
                s_twinC = s_bakeC;
                s_liveC = s_bakeC;
                s_liveTide = s_bakeTide;
                s_hasLive = true;
                s_baking = false;
                s_bakes++;
                if (s_bakes == 1)
                    EasyBakeLog.Info(string.Format("[FtsGlobals] shore field baked ({0}x{1} over {2:0} m around ({3:0},{4:0}), depth from {5}); EBM's water and Vedr's wave physics read it",
                        N, N, Extent * 2f, s_liveC.x, s_liveC.y, s_vedrGet != null ? "Vedr's shaped sea" : "the flat sea level + tide"));
            }

            // The baked wave ease-off at a world point, easing back to full waves over the field's outer 5%.
            internal static bool TrySampleWave(float x, float z, out float wave)
            {
                // Default is full waves (1) whenever the method returns false.
                wave = 1f;
                float[] grid = s_liveWave;
                // Returns false until Shore.Tick has published a field, and again after it stands
                // down.
                if (!s_liveOn || grid == null)
                    return false;
                float size = Extent * 2f;
                float u = (x - s_twinC.x) / size + 0.5f;
                float v = (z - s_twinC.y) / size + 0.5f;
                // Points outside the 2048 m square give no answer rather than an edge value.
                if (u < 0f || u > 1f || v < 0f || v > 1f)
                    return false;
                // Edge weight falls from 1 to 0 over the outer 5% of each axis. Example: u = 0.99
                // gives (0.5 - 0.49) / 0.05 = 0.2, so the result is Lerp(1, w, 0.2).
                float edge = Mathf.Clamp01((0.5f - Mathf.Abs(u - 0.5f)) / 0.05f)
                           * Mathf.Clamp01((0.5f - Mathf.Abs(v - 0.5f)) / 0.05f);
                // The half-texel shift puts sample positions on texel centres, matching bilinear
                // filtering on the GPU; clamped indices repeat the border texels like the
                // texture's Clamp wrap.
                float fx = u * N - 0.5f;
                float fy = v * N - 0.5f;
                int x0 = Mathf.FloorToInt(fx);
                int y0 = Mathf.FloorToInt(fy);
                float tx = fx - x0;
                float ty = fy - y0;
                int xa = Mathf.Clamp(x0, 0, N - 1);
                int xb = Mathf.Clamp(x0 + 1, 0, N - 1);
                int ya = Mathf.Clamp(y0, 0, N - 1);
                int yb = Mathf.Clamp(y0 + 1, 0, N - 1);
                float w = Mathf.Lerp(Mathf.Lerp(grid[ya * N + xa], grid[ya * N + xb], tx),
                                     Mathf.Lerp(grid[yb * N + xa], grid[yb * N + xb], tx), ty);
                wave = Mathf.Lerp(1f, w, edge);
                return true;
            }

            static void LookTide()
            {
                // The lookup runs once; if Vedr's assembly is not loaded, Type.GetType returns
                // null and both members stay null for the session.
                if (s_tideLooked)
                    return;
                s_tideLooked = true;
                var api = Type.GetType("Vedr.VedrApi, Norger.Vedr");
                s_tideGet = api?.GetMethod("TryTideFieldAt", BindingFlags.Static | BindingFlags.Public, null,
                    new[] { typeof(float), typeof(float), typeof(float).MakeByRefType(), typeof(float).MakeByRefType() }, null);
                s_revProp = api?.GetProperty("SurfaceRevision", BindingFlags.Static | BindingFlags.Public);
            }

            static bool VedrTideField(float x, float z, out float influence, out float raise)
            {
                influence = 1f;
                raise = 0f;
                LookTide();
                if (s_tideGet == null)
                    return false;
                try
                {
                    s_tideArgs[0] = x;
                    s_tideArgs[1] = z;
                    s_tideArgs[2] = 1f;
                    s_tideArgs[3] = 0f;
                    // The two by-ref floats are pre-filled with the neutral values and read back
                    // from the array after the call.
                    bool ok = (bool)s_tideGet.Invoke(null, s_tideArgs);
                    influence = (float)s_tideArgs[2];
                    raise = (float)s_tideArgs[3];
                    return ok;
                }
                catch
                {
                    // After any failure the method is dropped for the rest of the session, so
                    // further calls return the neutral values without retrying.
                    s_tideGet = null;
                    return false;
                }
            }

            static int VedrSurfaceRevision()
            {
                LookTide();
                // 0 means no revision is available. A session without Vedr stays at 0, so it never
                // causes a rebake once the first bake has stored 0.
                if (s_revProp == null)
                    return 0;
                try
                {
                    return Convert.ToInt32(s_revProp.GetValue(null));
                }
                catch
                {
                    s_revProp = null;
                    return 0;
                }
            }

            static bool VedrOffset(float x, float z, out float off)
            {
                off = 0f;
                // The reflection lookup is done once, separately from LookTide, but on the same
                // Vedr API type.
                if (!s_vedrLooked)
                {
                    s_vedrLooked = true;
                    s_vedrGet = Type.GetType("Vedr.VedrApi, Norger.Vedr")?.GetMethod("TrySurfaceOffsetAt",
                        BindingFlags.Static | BindingFlags.Public, null,
                        new[] { typeof(float), typeof(float), typeof(float).MakeByRefType() }, null);
                }
                if (s_vedrGet == null)
                    return false;
                try
                {
                    s_args[0] = x;
                    s_args[1] = z;
                    s_args[2] = 0f;
                    // When this returns false, Step falls back to the uniform global tide offset
                    // for the water surface.
                    bool ok = (bool)s_vedrGet.Invoke(null, s_args);
                    off = (float)s_args[2];
                    return ok;
                }
                catch
                {
                    // As with the tide field, a failure disables Vedr's offset for the session;
                    // later bakes use only the global tide.
                    s_vedrGet = null;
                    return false;
                }
            }
        }
    }
}
