using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BelriNia.EasyBake.Indirect;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// EBM's own terrain shader. When [40 - Shaders] TerrainShader is on, every generated ground chunk's
    /// material is moved onto EBM/Heightmap; distant LOD chunks, FAT tiles and chunks already on another
    /// mod's shader are left as they are. The switch flips LIVE: turning it off hands every swapped chunk
    /// back to the shader it had before. The class also publishes the shader globals for the ground's
    /// tessellation switches, the far ground look, the piece shine and the exact work skips.
    /// </summary>
    internal static class EbmTerrainShader
    {
        /// <summary>
        /// [40 - Shaders] TerrainShader: default OFF, works only with a real graphics device.
        /// </summary>
        internal static ConfigEntry<bool> On;
        /// <summary>[90 - Debugging] TerrainShaderVerify: re-check every 30 s that the swap is where it should be.</summary>
        internal static ConfigEntry<bool> Verify;
        /// <summary>[03 - Far View] PieceSpecularAA: silhouette-anti-aliased specular on pieces, so
        /// thin shiny edges widen their highlight instead of flickering pixel to pixel as you move.
        /// Default ON. Feeds the piece pass via _FiresSpecAA.</summary>
        internal static ConfigEntry<bool> PieceSpecularAA;
        /// <summary>[03 - Far View] PieceGlossFade: fade piece gloss with distance, so far pieces
        /// stop shining as bright glints in the sun. Default ON. Feeds piece passes via _FiresGlossFade.</summary>
        internal static ConfigEntry<bool> PieceGlossFade;
        /// <summary>[03 - Far View] GlossFadeStart: metres where the far gloss fade begins (with PieceGlossFade).</summary>
        internal static ConfigEntry<float> GlossFadeStart;
        /// <summary>[03 - Far View] GlossFadeEnd: metres where far pieces are fully matte (with PieceGlossFade).</summary>
        internal static ConfigEntry<float> GlossFadeEnd;
        /// <summary>[90 - Debugging] TerrainExactSkipsOff: true turns the shader's exact work skips off.</summary>
        private static ConfigEntry<bool> s_exactSkipsOff;

        /// <summary>[03 - Far View] FarLook: ground keeps its real colour at every distance (global
        /// _FiresFarLook for the ground passes and any terrain pass that reads the same switch).
        /// Off = the game's exact look. Default ON. Live.</summary>
        internal static ConfigEntry<bool> FarLook;

        /// <summary>[40 - Shaders] TerrainShadowNoTess: EBM's shadow casters tessellate at factor 1, so
        /// the ground's shadows render from the game's own shape. Needs TerrainShader on. Default OFF.</summary>
        internal static ConfigEntry<bool> ShadowNoTess;

        /// <summary>[40 - Shaders] TerrainCameraTessCut: ground patches outside the camera frustum are
        /// dropped before tessellation, plus a shorter distance range for the tessellation factor.
        /// Needs TerrainShader on. Default OFF.</summary>
        internal static ConfigEntry<bool> CameraTessCut;

        /// <summary>[40 - Shaders] TerrainTessFullDistance: with TerrainCameraTessCut on, metres from
        /// the camera where the ground's extra tessellation has faded out. 40 = the game's own curve.
        /// Clamped to [15, 40].</summary>
        internal static ConfigEntry<float> TessFullDistance;

        /// <summary>The game's terrain shader.</summary>
        internal const string Vanilla = "Custom/Heightmap";

        /// <summary>
        /// Times are in unscaled seconds. Starting at 0 lets the first Tick and the first report
        /// run at once.
        /// </summary>
        private static float s_nextPass;
        private static float s_nextReport;
        private static bool s_saidOn;
        private static bool s_saidWhy;
        private static bool s_n1Said;

        /// <summary>
        /// Per-window counters for the 30 s report, reset after each report.
        /// </summary>
        private static int c_swapped;
        private static int c_skipLod;
        private static int c_skipFat;
        private static int c_skipOther;
        private static int c_skipNotGenerated;

        // Snow base carry (Vedr's _VedrSnowBase ground data on EBM's chunks).
        private static int c_baseCarried;
        private static int c_baseMissing;
        private static int c_trueCarried;
        private static bool s_hideSaid;

        /// <summary>Binds the [40 - Shaders] switch and the [90 - Debugging] verify switch.</summary>
        internal static void Bind(ConfigFile config)
        {
            On = EbmConfigMove.Bind(config, "40 - Shaders", "TerrainShader", false,
                "EBM draws all the ground, snow included, with its own terrain shader (Vedr's terrain " +
                "look ported in: snow, mud, trails, wet ground, Ashlands lava glow). Vedr's terrain " +
                "shader stands down while this is on. Off = EBM stands down; Vedr's or " +
                "FiresTossinShade's terrain shader, or the game's, takes over. OFF until gate ABBA.");
            Verify = EbmConfigMove.Bind(config, "90 - Debugging", "TerrainShaderVerify", false,
                "Needs [40 - Shaders] TerrainShader = true. Every 30 s, re-checks that EBM's terrain " +
                "shader is only on chunks it should be (never distant or FAT tiles, never a chunk on " +
                "another mod's shader) and counts chunks still waiting.");
            // Order matters: chunks are handed back first, then ownership is rechecked and logged,
            // then the tessellation globals are republished.
            On.SettingChanged += delegate
            {
                // Turning the key on swaps nothing here. The next Tick pass and new Generate calls
                // take the chunks.
                if (!On.Value) ReleaseAll("key turned off");
                // The terrain shader owner can never be EBM while TerrainShader is off.
                EbmApi.RecheckShaderOwnership(On.Definition.Key + " key", true);
                SayOwner("TerrainShader changed");
                // The two tessellation switches need TerrainShader on; re-evaluate their effect if either changes
                // after startup.
                if (ShadowNoTess != null) ApplyTess("TerrainShader changed");
            };
            BindCheapPaths(config);
            BindTess(config);
            BindFarLook(config);
            BindPieceSpec(config);
        }

        /// <summary>
        /// Shine controls: specular AA + distance gloss fade (PieceSpecularAA / PieceGlossFade on
        /// [03 - Far View]). Publishes global float _FiresSpecAA (on / off) and vector _FiresGlossFade
        /// (x start, y end, z on).
        /// </summary>
        private static void BindPieceSpec(ConfigFile config)
        {
            PieceSpecularAA = EbmConfigMove.Bind(config, "03 - Far View", "PieceSpecularAA", true,
                "Thin shiny edges (iron fences, metal trims, far pieces) widen their highlight instead of " +
                "flickering pixel to pixel as you move. Costs ~nothing. Live.");
            PieceGlossFade = EbmConfigMove.Bind(config, "03 - Far View", "PieceGlossFade", true,
                "Shine and metal fade out with distance (between GlossFadeStart and GlossFadeEnd), so far " +
                "pieces stop sparkling in the sun. Live.");
            GlossFadeStart = EbmConfigMove.Bind(config, "03 - Far View", "GlossFadeStart", 80f,
                new ConfigDescription("Metres where the far shine fade starts.", new AcceptableValueRange<float>(10f, 1000f)));
            GlossFadeEnd = EbmConfigMove.Bind(config, "03 - Far View", "GlossFadeEnd", 200f,
                new ConfigDescription("Metres where far pieces are fully matte.", new AcceptableValueRange<float>(20f, 2000f)));
            // One handler is shared by all four entries, so any change republishes both globals.
            EventHandler npw = delegate { ApplyPieceSpec("changed"); };
            PieceSpecularAA.SettingChanged += npw;
            PieceGlossFade.SettingChanged += npw;
            GlossFadeStart.SettingChanged += npw;
            GlossFadeEnd.SettingChanged += npw;
            // Applied at bind, so the globals hold the configured values before any change.
            ApplyPieceSpec("at start");
        }
        private static void ApplyPieceSpec(string when)
        {
            float start = GlossFadeStart.Value;
            // Keeps the fade range at least 1 m wide and never inverted. For example, start 300
            // with end 200 publishes 300 to 301.
            float end = Mathf.Max(GlossFadeEnd.Value, start + 1f);
            Shader.SetGlobalFloat("_FiresSpecAA", PieceSpecularAA.Value ? 1f : 0f);
            // x is the start in metres, y the end in metres, z the on switch (1 or 0), and w is
            // unused.
            Shader.SetGlobalVector("_FiresGlossFade", new Vector4(start, end, PieceGlossFade.Value ? 1f : 0f, 0f));
            EasyBakeLog.Info("[Pieces] shine (" + when + "): specular AA " + (PieceSpecularAA.Value ? "on" : "off")
                + ", distance fade " + (PieceGlossFade.Value
                    ? string.Format("on {0:0}-{1:0} m", start, end) : "off")
                + " (globals _FiresSpecAA / _FiresGlossFade)");
        }

        /// <summary>
        /// Binds the FarLook switch: ground keeps its real colours at every distance. Published as the
        /// process-wide global _FiresFarLook, so every terrain pass that reads it stays consistent.
        /// </summary>
        private static void BindFarLook(ConfigFile config)
        {
            FarLook = EbmConfigMove.Bind(config, "03 - Far View", "FarLook", true,
                "Far ground keeps its real biome colours at every distance (the game's terrain fades its " +
                "ground to black from 200 to 400 m and leaves it to the fog). Applies to EBM's terrain " +
                "shader, and to Vedr's / the terrain mod's when they read the same switch. Off = the game's " +
                "look exactly. Live.");
            FarLook.SettingChanged += delegate { ApplyFarLook("changed"); };
            ApplyFarLook("at start");
        }
        private static void ApplyFarLook(string when)
        {
            bool on = FarLook.Value;
            // The switch is published as a float, 1 or 0.
            Shader.SetGlobalFloat("_FiresFarLook", on ? 1f : 0f);
            if (on)
                EasyBakeLog.Info("[Terrain] FarLook on (" + when + "): far ground keeps its biome colours at "
                    + "every distance (no fade to black past 200 m; mipped far taps); global _FiresFarLook = 1 "
                    + "for EBM/Heightmap and any terrain shader that reads it");
            else
                EasyBakeLog.Info("[Terrain] FarLook off (" + when + "): the game's distant fade (ground darkens "
                    + "from 200 m, black by 400 m)");
        }

        /// <summary>
        /// Binds the two ground tessellation switches: shadow tessellation off, and camera-frustum cut
        /// plus a shorter tessellation range. Both need TerrainShader on; nothing changes while it is off.
        /// </summary>
        private static void BindTess(ConfigFile config)
        {
            ShadowNoTess = EbmConfigMove.Bind(config, "40 - Shaders", "TerrainShadowNoTess", false,
                "Needs [40 - Shaders] TerrainShader = true. EBM's terrain shader: the ground's SHADOW casters " +
                "(sun and torches) skip the extra tessellation triangles; the ground itself still tessellates. Shadows of Ashlands lava-paint edges can shift by under a metre; " +
                "elsewhere the shadow surface is the same. OFF until tested.");
            CameraTessCut = EbmConfigMove.Bind(config, "40 - Shaders", "TerrainCameraTessCut", false,
                "Needs [40 - Shaders] TerrainShader = true. EBM's terrain shader: ground patches wholly " +
                "outside the screen are dropped before tessellation (they were clipped anyway, nothing " +
                "visible changes), and the tessellation distance curve ends at TerrainTessFullDistance. " +
                "OFF until tested.");
            TessFullDistance = EbmConfigMove.Bind(config, "40 - Shaders", "TerrainTessFullDistance", 40f,
                new ConfigDescription(
                    "Needs [40 - Shaders] TerrainShader = true. With TerrainCameraTessCut on: metres from the " +
                    "camera where the ground's extra tessellation has faded out. 40 = the game's own curve " +
                    "(no look change); lower = fewer tessellated triangles between 10 m and here, a LOOK change " +
                    "(silhouette detail) for Rowan's eyes only.",
                    new AcceptableValueRange<float>(15f, 40f)));
            ShadowNoTess.SettingChanged += delegate { ApplyTess("changed"); };
            CameraTessCut.SettingChanged += delegate { ApplyTess("changed"); };
            TessFullDistance.SettingChanged += delegate { ApplyTess("changed"); };
            // Runs at bind time, before any Tick, so the globals start in a known state.
            ApplyTess("at start");
        }

        /// <summary>Publishes the two tessellation switches to the ground shader's globals.</summary>
        private static void ApplyTess(string when)
        {
            // Both tessellation globals are forced to 0 while TerrainShader is off, whatever their
            // own switches say.
            bool groundOn = On != null && On.Value;
            // Logs only when a switch is set but stands down, so the user sees why nothing
            // changed.
            if (!groundOn && (ShadowNoTess.Value || CameraTessCut.Value))
                EasyBakeLog.Info("[Terrain] TerrainShadowNoTess / TerrainCameraTessCut stand down (" + when
                    + "): they need [40 - Shaders] TerrainShader = true");
            bool shadow = groundOn && ShadowNoTess.Value;
            bool cut = groundOn && CameraTessCut.Value;
            // Clamped again here, so _EbmTessFar stays in [15, 40] whatever value the entry holds.
            float far = Mathf.Clamp(TessFullDistance.Value, 15f, 40f);
            Shader.SetGlobalFloat("_EbmShadowNoTess", shadow ? 1f : 0f);
            Shader.SetGlobalFloat("_EbmTessCut", cut ? 1f : 0f);
            Shader.SetGlobalFloat("_EbmTessFar", far);
            if (shadow)
                EasyBakeLog.Info("[Terrain] TerrainShadowNoTess on (" + when + "): EBM/Heightmap shadow casters "
                    + "tessellate at factor 1 (sun cascades and local lights); the camera pass keeps the "
                    + "game's curve. Applies only while TerrainShader draws the ground");
            else
                EasyBakeLog.Debug("[Terrain] TerrainShadowNoTess off (" + when + "): shadow casters tessellate "
                    + "like the ground (step-1 hull)");
            if (cut)
                EasyBakeLog.Info(string.Format("[Terrain] TerrainCameraTessCut on ({0}): off-screen ground "
                    + "patches are dropped before tessellation; the distance curve ends at {1:0} m{2}. "
                    + "Applies only while TerrainShader draws the ground", when, far,
                    far >= 40f ? " (the game's own curve)" : " (LOOK CHANGE: shorter than the game's 40 m)"));
            else
                EasyBakeLog.Debug("[Terrain] TerrainCameraTessCut off (" + when + "): the step-1 hull (every "
                    + "patch tessellated, curve to 40 m)");
        }

        /// <summary>
        /// Binds the exact-skips verify switch. The cost changes themselves are the shader's own
        /// branches: each skips work whose blend weight is exactly 0, so the look is identical. The
        /// switches only show as the _Ebm* globals.
        /// </summary>
        private static void BindCheapPaths(ConfigFile config)
        {
            s_exactSkipsOff = EbmConfigMove.Bind(config, "90 - Debugging", "TerrainExactSkipsOff", false,
                "Needs [40 - Shaders] TerrainShader = true. Verify switch for EBM's terrain shader: true turns " +
                "its exact work skips OFF (the ground looks the same, it only costs more), so a capture can " +
                "compare with and without them in one launch. Leave false. Applies live.");
            s_exactSkipsOff.SettingChanged += delegate { ApplyCheap("changed"); };
            // Applied at bind, so the skip globals exist from the start.
            ApplyCheap("at start");
        }

        /// <summary>
        /// Publishes the exact-skip switch (the only verify switch): true turns every exact work skip of
        /// EBM/Heightmap OFF (looks identical, costs more); false leaves the shader's skips on. Applies while
        /// TerrainShader is on.
        /// </summary>
        private static void ApplyCheap(string when)
        {
            bool exactOn = !s_exactSkipsOff.Value;
            // Every skip gets the same value: 1 leaves the skip on, 0 turns it off.
            foreach (string[] d in CheapPaths) Shader.SetGlobalFloat(d[1], exactOn ? 1f : 0f);
            EasyBakeLog.Info(string.Format(
                "[Terrain] exact skips {0} ({1}): {2} path(s) of EBM/Heightmap that skip work whose weight is exactly 0 (C1-C11); applies only while TerrainShader is on",
                exactOn ? "on" : "OFF by the verify switch [Debugging] TerrainExactSkipsOff", when, CheapPaths.Length));
            SayCheap(when);
        }

        /// <summary>Says which exact skips are on.</summary>
        private static void SayCheap(string when)
        {
            List<string> on = new List<string>();
            for (int i = 0; i < s_cheap.Count; i++) if (s_cheap[i].Value) on.Add(CheapPaths[i][0]);
            bool exactOn = s_exactSkipsOff != null && !s_exactSkipsOff.Value;
            if (exactOn)
                for (int i = 0; i < CheapPaths.Length; i++) on.Add(CheapPaths[i][1]);
            EasyBakeLog.Debug("[Terrain] cheap paths " + when + ": "
                + (on.Count == 0 ? "none on (the step-1 shader chain)" : string.Join(", ", on)));
        }

        /// <summary>The chunk's own terrain material, or null.</summary>
        internal static Material MatOf(Heightmap hm)
        {
            return hm == null ? null : s_matOf(hm);
        }

        /// <summary>True when the key is on and a real graphics device is present.</summary>
        private static bool Wanted => On != null && On.Value && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>
        /// True when EBM is the terrain shader owner: the key is on and the chunk shader
        /// (EBM/Heightmap) is available.
        /// </summary>
        internal static bool Active
        {
            get
            {
                string why;
                // Active also needs the EBM/Heightmap shader to be loadable, not just the key
                // being on.
                return Wanted && EbmIndirectAssets.Terrain(out why) != null;
            }
        }

        /// <summary>Says who owns the terrain shader, once per change.</summary>
        private static int s_ownerSaid = -1;
        private static void SayOwner(string why)
        {
            int now = Active ? 1 : 0;
            // Logs only when ownership flips. The initial -1 matches neither 0 nor 1, so the first
            // call always logs.
            if (now == s_ownerSaid) return;
            s_ownerSaid = now;
            if (now == 1) EasyBakeLog.Info("[Terrain] terrain shader owner: EBM/Heightmap (all chunks; Vedr's terrain shader stands down, FAT adds none) (" + why + ")");
            else EasyBakeLog.Info("[Terrain] terrain shader owner: not EBM (TerrainShader off) (" + why + ")");
        }

        // ----------------------------------------------------------------- material classification

        private static readonly int Prop_IsDistantLod = Shader.PropertyToID("_IsDistantLod");

        private static bool IsDistantLod(Material mat)
        {
            // A chunk counts as distant LOD when either the float is at least 0.5 or the keyword
            // is enabled.
            if (mat.HasProperty(Prop_IsDistantLod) && mat.GetFloat(Prop_IsDistantLod) >= 0.5f) return true;
            return mat.IsKeywordEnabled("_ISDISTANTLOD_ON");
        }

        private static readonly Dictionary<Material, bool> s_fatTile = new Dictionary<Material, bool>();

        /// <summary>
        /// A FAT tile's own terrain material, recognised by its material name ("FiresAdminTerrain..."),
        /// cached per material.
        /// </summary>
        private static bool IsFatTile(Material mat)
        {
            // Cached per material, so the name search runs once per material. Destroyed materials
            // are dropped from the cache in Prune.
            if (s_fatTile.TryGetValue(mat, out bool known)) return known;
            known = mat.name.IndexOf("FiresAdminTerrain", StringComparison.OrdinalIgnoreCase) >= 0;
            s_fatTile[mat] = known;
            return known;
        }

        private static readonly Dictionary<Shader, bool> s_isVanilla = new Dictionary<Shader, bool>();

        /// <summary>
        /// True when the material's shader is the game's own Custom/Heightmap, by name, cached per
        /// distinct shader instance. A material on any other shader belongs to another mod, and Judge
        /// leaves those alone.
        /// </summary>
        private static bool IsVanillaShader(Shader sh)
        {
            if (sh == null) return false;
            if (s_isVanilla.TryGetValue(sh, out bool known)) return known;
            // Exact, case-sensitive name match. The cache is per shader instance, so the name is
            // read once per shader.
            known = sh.name == Vanilla;
            s_isVanilla[sh] = known;
            return known;
        }

        /// <summary>
        /// Only Ours is swapped. Every other verdict leaves the material untouched and is only
        /// counted.
        /// </summary>
        private enum Why { Ours, NotGenerated, DistantLod, FatTile, OtherShader }

        private static Why Judge(Heightmap hm, Material mat, Shader ours)
        {
            // No build data means the chunk has not been generated yet. Such chunks are judged
            // again on later passes.
            if (s_buildOf(hm) == null) return Why.NotGenerated;
            // The distant LOD and FAT checks come before the shader check. A far or FAT chunk on
            // the game's shader is therefore never taken, and one already on ours is reported as
            // bad by the verify.
            if (hm.IsDistantLod || IsDistantLod(mat)) return Why.DistantLod;
            if (IsFatTile(mat)) return Why.FatTile;
            Shader cur = mat.shader;
            // A chunk already on ours stays Ours. A null shader, or any shader that is neither
            // ours nor the game's, belongs to another mod and is left alone.
            if (cur == null || (cur != ours && !IsVanillaShader(cur))) return Why.OtherShader;
            return Why.Ours;
        }

        // ------------------------------------------------------------------------------ the pass

        /// <summary>The exact work skips: config-style name, shader global, what it skips.</summary>
        private static readonly string[][] CheapPaths = new string[][]
        {
            new string[] { "TerrainCheapMistlands", "_EbmCheapMist", "C1+C2: ground outside the Mistlands skips the Mistlands base and cliff textures (their weight is exactly 0 there)." },
            new string[] { "TerrainCheapCliff", "_EbmCheapCliff", "C3: gentle slopes (ground normal y >= 0.851) skip the cliff textures, whose blend weight is already exactly 1 toward the ground there." },
            new string[] { "TerrainCheapSnow", "_EbmCheapSnow", "C4: ground outside Mountain / Deep North skips the snow overlay textures (snow weight exactly 0)." },
            new string[] { "TerrainCheapPaint", "_EbmCheapPaint", "C5-C7: unpainted ground skips the dug-dirt / cultivated / paved textures of the paint channel that is 0 there." },
            new string[] { "TerrainCheapDryWeather", "_EbmCheapWet", "C8: in dry weather, ground outside Mountain / Deep North skips the cloud-shadow wetness lookup (its weight is exactly 0)." },
            new string[] { "TerrainCheapNoSnowMud", "_EbmCheapFiresSnow", "C9: ground outside Mountain / Deep North skips the snow mud, trail and fire-ring work (all of it is multiplied by a 0 snow weight there)." },
            new string[] { "(1.2.385, no key)", "_EbmCheapMudTrail", "C10: on snow ground the trail tap runs only with a mud gate, the mud / stone taps only where a trail makes mud, the trodden base tap only where it blends." },
            new string[] { "(1.2.385, no key)", "_EbmCheapDomain", "C11: the tessellation stage samples the paint only where the vertex has snow or ash weight (the game's stage takes 1 tap, this one took 5)." },
        };
        private static readonly List<ConfigEntry<bool>> s_cheap = new List<ConfigEntry<bool>>();

        /// <summary>
        /// These names must match the game's private fields. They are read by reflection, not
        /// through a public API.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Heightmap>> s_maps = AccessTools.StaticFieldRefAccess<List<Heightmap>>(AccessTools.Field(typeof(Heightmap), "s_heightmaps"));
        private static readonly AccessTools.FieldRef<Heightmap, Material> s_matOf = AccessTools.FieldRefAccess<Heightmap, Material>("m_materialInstance");
        private static readonly AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> s_buildOf = AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");

        /// <summary>
        /// Maps each material EBM moved onto its shader to the shader it had before. Only materials
        /// held here are ever handed back.
        /// </summary>
        private static readonly Dictionary<Material, Shader> s_swapped = new Dictionary<Material, Shader>();
        /// <summary>
        /// One scratch list shared by ReleaseAll and Prune. It is cleared at the start and end of
        /// each use.
        /// </summary>
        private static readonly List<Material> s_scratch = new List<Material>();

        // Vedr chunk data, passed through on EBM's chunks (probed by name on first use; Vedr may be absent).
        private static int s_snowBaseId = -1;
        /// <summary>
        /// -1 means the Vedr property ids have not been resolved yet. Swap and Report resolve them
        /// on first use.
        /// </summary>
        private static int s_trueOnId = -1;

        [HarmonyPatch(typeof(Heightmap), "Generate")]
        private static class TakeAtGenerate
        {
            [HarmonyPostfix]
            private static void Postfix(Heightmap __instance)
            {
                using ProfilerMarker.AutoScope _ps = EbmPatchMarkers.HeightmapGenerate.Auto();
                GenerateBody(__instance);
            }

            private static void GenerateBody(Heightmap __instance)
            {
                // Any exception is logged and swallowed, so a failure here never propagates into
                // the game's Generate.
                try
                {
                    // Wanted is false when the key is off or when there is no graphics device.
                    if (!Wanted || __instance == null) return;
                    string why;
                    Shader ours = EbmIndirectAssets.Terrain(out why);
                    Material mat = ours != null ? s_matOf(__instance) : null;
                    // Nothing to do when our shader is unavailable, the chunk has no material yet,
                    // or it is already on ours.
                    if (mat == null || mat.shader == ours) return;
                    // Swapping at generation means a new chunk does not wait up to a second for
                    // the next Tick pass.
                    if (Judge(__instance, mat, ours) == Why.Ours) Swap(mat, ours);
                }
                catch (Exception ex)
                {
                    EasyBakeLog.Debug("[Terrain] generate swap skipped: " + ex.Message);
                }
            }
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // Runs at most once per second of unscaled time, so pausing or changing the time scale
            // does not stop the passes.
            if (now < s_nextPass) return;
            s_nextPass = now + 1f;
            // Runs before the Wanted check, so it also runs while TerrainShader is off.
            EbmVedrDefaults.Tick();
            // s_ownerSaid is -1 only before the first SayOwner, so the first pass logs "at start".
            SayOwner(s_ownerSaid < 0 ? "at start" : "changed");

            if (!Wanted)
            {
                // Off: put every chunk back on the game's shader (idempotent).
                if (s_swapped.Count > 0) ReleaseAll("key off");
                return;
            }
            // No scene means no chunks to handle yet.
            if (ZNetScene.instance == null) return;
            string why2;
            Shader ours = EbmIndirectAssets.Terrain(out why2);
            if (ours == null)
            {
                // Logged once per session, because s_saidWhy is never reset.
                if (!s_saidWhy)
                {
                    s_saidWhy = true;
                    EasyBakeLog.Info("[Terrain] TerrainShader is on but EBM/Heightmap is not available (" + why2 + "): the ground stays on the game's shader");
                }
                return;
            }

            List<Heightmap> maps = s_maps();
            if (maps == null) return;
            for (int i = 0; i < maps.Count; i++)
            {
                Heightmap hm = maps[i];
                if (hm == null) continue;
                Material mat = s_matOf(hm);
                if (mat == null) continue;
                // The float dump is taken once, from the first near chunk that is still on the
                // game's shader.
                if (!s_n1Said && IsVanillaShader(mat.shader) && !IsDistantLod(mat)) SayFloats(mat);
                Why verdict = Judge(hm, mat, ours);
                bool onOurs = mat.shader == ours;
                if (verdict == Why.Ours)
                {
                    // Swap ignores a material it has already recorded, so only fresh materials
                    // move here.
                    if (!onOurs) Swap(mat, ours);
                    // The hide distance is logged once, from the first qualifying chunk.
                    if (!s_hideSaid) SayHide(hm);
                }
                else
                {
                    // No per-pass log lines: counted, and said in the 30 s report.
                    switch (verdict)
                    {
                        case Why.DistantLod: c_skipLod++; break;
                        case Why.FatTile: c_skipFat++; break;
                        case Why.NotGenerated: c_skipNotGenerated++; break;
                        default: c_skipOther++; break;
                    }
                }
            }
            // Prunes after the pass, so destroyed materials never pile up in the caches.
            Prune();
            Report(maps, ours);
        }

        private static void SayHide(Heightmap hm)
        {
            s_hideSaid = true;
            try
            {
                MeshRenderer r = hm.GetComponent<MeshRenderer>();
                if (r == null) return;
                r.GetPropertyBlock(s_hideMpb);
                // Reads from the renderer's property block, not from the material. The shared
                // block is overwritten on each read.
                float hide = s_hideMpb.GetFloat(s_hideId);
                string sim = "unknown";
                // Stays "unknown" when there is no network instance.
                if (ZNet.instance != null) sim = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance.ToString();
                EasyBakeLog.Info(string.Format("[Terrain] near chunk hide distance {0:0} m (renderer block; synced near simulation distance {1}): near ground draws to about there, past it the distant terrain draws", hide, sim));
            }
            catch (Exception ex) { EasyBakeLog.Debug("[Terrain] near chunk hide distance not read: " + ex.Message); }
        }

        private static void Swap(Material mat, Shader ours)
        {
            // A material is recorded only once. Without this guard, a second Swap would overwrite
            // the remembered shader with ours, and HandBack could never restore the original.
            if (s_swapped.ContainsKey(mat)) return;
            try
            {
                // Records the old shader before assigning the new one. If the assignment throws,
                // the catch removes the entry, so a material that never moved is never handed
                // back.
                s_swapped[mat] = mat.shader;
                mat.shader = ours;
                c_swapped++;
                if (s_snowBaseId < 0)
                {
                    s_snowBaseId = Shader.PropertyToID("_VedrSnowBase");
                    s_trueOnId = Shader.PropertyToID("_VedrTrueOn");
                }
                // The counts are taken at swap time, only when Vedr is present, and reset with
                // each 30 s report.
                if (EbmVedrDefaults.VedrPresent)
                {
                    if (mat.GetTexture(s_snowBaseId) != null) c_baseCarried++; else c_baseMissing++;
                    if (mat.HasProperty(s_trueOnId) && mat.GetFloat(s_trueOnId) > 0.5f) c_trueCarried++;
                }
                if (!s_saidOn)
                {
                    s_saidOn = true;
                    EasyBakeLog.Info("[Terrain] EBM's terrain shader draws the ground (EBM/Heightmap) on every "
                        + "generated chunk, snow included; the distant LOD, FAT tiles and chunks still on "
                        + "another mod's shader stay as they were");
                }
            }
            catch (Exception ex)
            {
                s_swapped.Remove(mat);
                EasyBakeLog.Debug("[Terrain] swap failed on '" + mat.name + "': " + ex.Message);
            }
        }

        private static void HandBack(Material mat)
        {
            if (!s_swapped.TryGetValue(mat, out Shader game)) return;
            // A null remembered shader falls back to the game's shader looked up by name.
            try { mat.shader = game != null ? game : Shader.Find(Vanilla); }
            catch { /* the material died with the chunk */ }
            // Removed even when the assignment threw, because a dead material has nothing left to
            // hand back.
            s_swapped.Remove(mat);
        }

        private static void ReleaseAll(string why)
        {
            int back = 0;
            s_scratch.Clear();
            // Copies the keys first because HandBack removes entries from s_swapped, and changing
            // a Dictionary while enumerating it throws.
            s_scratch.AddRange(s_swapped.Keys);
            foreach (Material mat in s_scratch)
            {
                // A destroyed material compares equal to null under Unity's overloaded ==, yet it
                // is still a key here. It is skipped and not counted, and the Clear below drops
                // it.
                if (mat == null) continue;
                HandBack(mat);
                back++;
            }
            s_swapped.Clear();
            s_scratch.Clear();
            if (back > 0) EasyBakeLog.Info("[Terrain] " + back + " chunk(s) back on the game's terrain shader (" + why + ")");
        }

        private static void Prune()
        {
            s_scratch.Clear();
            // Collects the dead keys first and removes them in a second loop, because removing
            // during enumeration throws. Unity's == null is true for destroyed materials that are
            // still held as keys.
            foreach (KeyValuePair<Material, Shader> kv in s_swapped) if (kv.Key == null) s_scratch.Add(kv.Key);
            foreach (Material mat in s_scratch) s_swapped.Remove(mat);
            s_scratch.Clear();
            foreach (KeyValuePair<Material, bool> kv in s_fatTile) if (kv.Key == null) s_scratch.Add(kv.Key);
            foreach (Material mat in s_scratch) s_fatTile.Remove(mat);
            s_scratch.Clear();
        }

        /// <summary>One line with every float property of a first vanilla terrain material (not a switch).</summary>
        private static void SayFloats(Material mat)
        {
            s_n1Said = true;
            try
            {
                Shader sh = mat.shader;
                StringBuilder sb = new StringBuilder();
                // Only Float and Range properties are listed. Every other property type is
                // skipped.
                int n = sh.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    ShaderPropertyType t = sh.GetPropertyType(i);
                    if (t != ShaderPropertyType.Float && t != ShaderPropertyType.Range) continue;
                    string nm = sh.GetPropertyName(i);
                    sb.Append(nm).Append('=').Append(mat.GetFloat(nm).ToString("0.###")).Append(' ');
                }
                EasyBakeLog.Debug("[Terrain] vanilla terrain material '" + mat.name + "' floats (for the 1.0 distance-dither divisor, N1): " + sb);
            }
            catch (Exception ex) { EasyBakeLog.Debug("[Terrain] float census failed: " + ex.Message); }
        }

        private static void Report(List<Heightmap> maps, Shader ours)
        {
            float now = Time.unscaledTime;
            if (now < s_nextReport) return;
            // The report and verify run at most every 30 s of unscaled time, on top of the 1 s
            // pass.
            s_nextReport = now + 30f;
            EasyBakeLog.Debug(string.Format("[Terrain] last 30 s: {0} chunk(s) on EBM/Heightmap (snow included), {1} swapped; passes skipped distant LOD {2}, FAT tile {3}, other shader (Vedr / FTS) {4}, not generated yet {5}; tess levers: shadowNoTess {6}, cameraCut {7}",
                s_swapped.Count, c_swapped, c_skipLod, c_skipFat, c_skipOther, c_skipNotGenerated,
                ShadowNoTess != null && ShadowNoTess.Value ? "on" : "off",
                CameraTessCut != null && CameraTessCut.Value ? string.Format("on (to {0:0} m)", TessFullDistance.Value) : "off"));
            // Vedr data still reaching EBM's chunks. Only chunks that passed through the EBM swap are
            // counted, so FAT / skipped tiles never skew it.
            if (EbmVedrDefaults.VedrPresent && s_swapped.Count > 0)
            {
                if (s_snowBaseId < 0)
                {
                    s_snowBaseId = Shader.PropertyToID("_VedrSnowBase");
                    s_trueOnId = Shader.PropertyToID("_VedrTrueOn");
                }
                int live = 0, hasBase = 0, hasTrue = 0;
                foreach (KeyValuePair<Material, Shader> kv in s_swapped)
                {
                    Material m = kv.Key;
                    // Only entries still on our shader count as live. A destroyed material, or one
                    // moved onto another shader, is left out.
                    if (m == null || m.shader != ours) continue;
                    live++;
                    if (m.GetTexture(s_snowBaseId) != null) hasBase++;
                    if (m.HasProperty(s_trueOnId) && m.GetFloat(s_trueOnId) > 0.5f) hasTrue++;
                }
                if (live > 0)
                    EasyBakeLog.Info(string.Format("[Terrain] Vedr's chunk data on the live EBM chunks now: "
                        + "snow base (_VedrSnowBase, Vedr's trail / mud data) on {0} of {1} live EBM chunks, "
                        + "true-biome colours (_VedrTrueOn) on {2}; ", hasBase, live, hasTrue)
                        + string.Format("at swap time in the last 30 s (before Vedr's push, so fresh chunks read "
                            + "missing): on {0}, missing on {1}. A chunk without the snow base cannot show "
                            + "Vedr's trails and mud",
                            c_baseCarried, c_baseMissing));
            }
            // Resets every window counter after the report, so each line covers one 30 s window.
            c_trueCarried = c_baseMissing = c_baseCarried = c_skipNotGenerated = c_skipOther = c_skipFat = c_skipLod = c_swapped = 0;

            // The verify runs only on the report cadence, every 30 s.
            if (Verify == null || !Verify.Value) return;
            int bad = 0, waiting = 0;
            string badSample = null;
            for (int i = 0; i < maps.Count; i++)
            {
                Heightmap hm = maps[i];
                if (hm == null) continue;
                Material mat = s_matOf(hm);
                if (mat == null) continue;
                Why w = Judge(hm, mat, ours);
                // "Bad" means on our shader without qualifying. "Waiting" means qualifying but not
                // yet on our shader; the next 1 s pass takes those.
                if (mat.shader == ours && w != Why.Ours)
                {
                    bad++;
                    if (badSample == null)
                    {
                        Vector3 p = hm.transform.position;
                        badSample = "chunk " + p.x.ToString("0") + "," + p.z.ToString("0") + " (" + w + ")";
                    }
                }
                else if (w == Why.Ours && mat.shader != ours) waiting++;
            }
            if (bad == 0)
                EasyBakeLog.Debug("[Terrain] verify: every EBM/Heightmap chunk qualifies; " + waiting + " qualifying chunk(s) still on the game's shader (taken at the next pass)");
            else
                EasyBakeLog.Warn("[Terrain] verify: " + bad + " chunk(s) on EBM/Heightmap that should not be (first: " + badSample + "); " + waiting + " qualifying chunk(s) waiting");
        }
        // Heightmap properties
        private static readonly int s_hideId = Shader.PropertyToID("_LodHideDistance");
        /// <summary>
        /// One block is reused for every hide-distance read, so no block is allocated per call.
        /// </summary>
        private static readonly MaterialPropertyBlock s_hideMpb = new MaterialPropertyBlock();
    }
}
