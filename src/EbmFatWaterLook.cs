using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BelriNia.EasyBake.Indirect;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// BelriNia' half of the pair with BrilaDor's water look
    /// host. Reflection only, so neither mod needs the other: when FAT (0.2.1455 or
    /// newer, water look API v1) is present and the config is on, FAT's inland water
    /// is drawn with EBM's water shader while EBM draws the water. Colours come from
    /// the material FAT hands over, so a river stays a river and a lake a lake.
    /// Off, or FAT absent: nothing of FAT's is touched.
    /// </summary>
    internal static class EbmFatWaterLook
    {
        /// <summary>
        /// Owner is the key FAT files this provider under: register, unregister and refresh all
        /// pass it.
        /// </summary>
        internal const string Owner = "BelriNia";
        internal const int Priority = 300;

        internal static ConfigEntry<bool> On;

        private const string T_Api = "VerdantsAscent.FatApi";
        private const string T_Req = "VerdantsAscent.FatWaterLookRequest";
        /// <summary>
        /// s_bound turns true only once every FAT member is found. s_registered mirrors whether
        /// RegisterWaterLook last succeeded without a later unregister.
        /// </summary>
        private static bool s_bindTried, s_bound, s_registered, s_saidInfo, s_lastActive;
        private static MethodInfo s_register, s_unregister, s_refresh;
        private static FieldInfo f_original, f_kind, f_bounds, f_bodySize;
        private static Delegate d_active, d_build, d_apply, d_release;
        private static bool s_waitingTemplate;

        // Per-instance properties of EBM's water shader.
        private static readonly int P_IsLod = Shader.PropertyToID("_IsLod");
        private static readonly int P_VolumeSize = Shader.PropertyToID("_VolumeSize");
        private static MaterialPropertyBlock s_mpb;

        internal static void Bind(ConfigFile config)
        {
            On = EbmConfigMove.Bind(config, "40 - Shaders",
                "FAT Water Look", false,
                "Needs [40 - Shaders] WaterShader = true. With BrilaDor "
                + "installed: its inland water (rivers, lakes, ponds, placed water) is drawn "
                + "with EBM's water shader while EBM draws the water. Off = BrilaDor "
                + "draws its own water. Applies live.");
            On.SettingChanged += (_, __) => Sync("FAT Water Look key");
            EbmApi.ShaderOwnershipChanged += OnOwnership;
        }

        private static void OnOwnership()
        {
            Sync("shader ownership changed");
        }

        /// <summary>Materials this provider minted.</summary>
        internal static IEnumerable<Material> Built => s_keyOf.Keys;

        /// <summary>Per frame: looks FAT's host up once the scene is there, then syncs
        /// only when the key or EBM's water state changes.</summary>
        internal static void Tick()
        {
            if (!s_bindTried)
            {
                if (ZNetScene.instance == null) return;
                TryBind();
            }
            if (!s_bound) return;
            // When the key and the registration state disagree, this frame only registers or
            // withdraws. An Active change is picked up on a later frame.
            if ((On != null && On.Value) != s_registered) { Sync("key"); return; }
            // s_lastActive is written only inside Sync, so this refreshes once per change of EBM's
            // water state.
            if (s_registered && EbmWater.Active != s_lastActive)
                Sync(EbmWater.Active ? "EBM water drawing" : "EBM water stopped");
        }

        private static void Sync(string why)
        {
            if (!s_bindTried) return; // FAT not looked up yet
            if (!s_bound) return; // FAT absent (or too old): never touched it
            bool want = On != null && On.Value;
            try
            {
                if (want && !s_registered)
                {
                    // The argument order must match the parameter types looked up for
                    // RegisterWaterLook in TryBind.
                    s_register.Invoke(null, new object[] { Owner, Priority,
                        d_active, d_build, d_apply, d_release });
                    s_registered = true;
                    // This records the state at registration, so the next Tick does not refresh
                    // straight away.
                    s_lastActive = EbmWater.Active;
                    if (!s_saidInfo)
                    {
                        s_saidInfo = true;
                        EasyBakeLog.Info("[Water] FAT water look: EBM provides FAT's "
                            + "inland sheets and water bodies with EBM/Water while EBM draws "
                            + "the water (priority " + Priority + ")");
                    }
                }
                else if (!want && s_registered)
                {
                    s_unregister.Invoke(null, new object[] { Owner });
                    s_registered = false;
                    EasyBakeLog.Info("[Water] FAT water look: EBM withdrawn (" + why
                        + "); FAT draws its own water");
                }
                else if (s_registered)
                {
                    // Wanted and already registered: reached on an Active change or a shader
                    // ownership change.
                    s_lastActive = EbmWater.Active;
                    s_refresh.Invoke(null, new object[] { Owner });
                    EasyBakeLog.Debug("[Water] FAT water look refreshed (" + why + "; EBM water "
                        + (s_lastActive ? "drawing" : "not drawing") + ")");
                }
            }
            catch (Exception e)
            {
                // Invoke wraps the target's exception, so the inner one carries the real message.
                // A failed call leaves s_registered as it was.
                EasyBakeLog.Warn("[Water] FAT water look: " + why + ": " + (e.InnerException ?? e).Message);
            }
        }

        /// <summary>At a zone swap: if a build had to wait for EBM's zone template,
        /// ask FAT to ask again.</summary>
        internal static void ZoneSwapped()
        {
            // The flag is cleared before asking, so a build that still finds no template sets it
            // again.
            if (!s_waitingTemplate || !s_registered) return;
            s_waitingTemplate = false;
            try { s_refresh.Invoke(null, new object[] { Owner }); }
            catch { }
        }

        private static void TryBind()
        {
            // This is set first, so a missing or failed lookup is never retried in a later frame.
            s_bindTried = true;
            var api = OptionalType.Find(T_Api);
            var req = OptionalType.Find(T_Req);
            if (api == null || req == null)
            {
                EasyBakeLog.Debug("[Water] FAT water look: BrilaDor's water look host "
                    + "not found (FAT absent or older than 0.2.1455); nothing to provide");
                return;
            }
            try
            {
                var apiVer = api.GetField("WaterLookApiVersion", BindingFlags.Public | BindingFlags.Static);
                // A missing version field reads as -1, which counts as a mismatch.
                int ver = apiVer != null ? Convert.ToInt32(apiVer.GetValue(null)) : -1;
                if (ver != 1)
                {
                    EasyBakeLog.Debug("[Water] FAT water look: FAT's WaterLookApiVersion is "
                        + ver + ", EBM speaks 1; nothing provided");
                    return;
                }
                // The request type exists only at runtime, so both delegate types are closed over
                // it here.
                var body = typeof(Func<,>).MakeGenericType(req, typeof(Material));
                var apply = typeof(Action<,>).MakeGenericType(typeof(Renderer), req);
                // This needs an exact parameter match; a different shape yields null and the bind
                // is refused below.
                s_register = api.GetMethod("RegisterWaterLook", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(string), typeof(int), typeof(Func<bool>), body,
                        apply, typeof(Action<Material>) }, null);
                s_unregister = api.GetMethod("UnregisterWaterLook", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(string) }, null);
                s_refresh = api.GetMethod("RefreshWaterLook", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(string) }, null);
                f_original = req.GetField("Original", BindingFlags.Public | BindingFlags.Instance);
                f_kind = req.GetField("Kind", BindingFlags.Public | BindingFlags.Instance);
                f_bounds = req.GetField("RendererBounds", BindingFlags.Public | BindingFlags.Instance);
                f_bodySize = req.GetField("BodySize", BindingFlags.Public | BindingFlags.Instance);
                if (s_register == null || s_unregister == null || s_refresh == null
                    || f_original == null || f_kind == null || f_bounds == null || f_bodySize == null)
                {
                    EasyBakeLog.Debug("[Water] FAT water look: FAT's API v1 members not all "
                        + "found; nothing provided");
                    return;
                }
                // Thunk closed over the request type supplies static methods whose signatures
                // match the delegate types exactly. It then forwards the request as object.
                var thunk = typeof(Thunk<>).MakeGenericType(req);
                d_active = (Func<bool>)ActiveNow;
                d_build = Delegate.CreateDelegate(body,
                    thunk.GetMethod("Build", BindingFlags.Public | BindingFlags.Static));
                d_apply = Delegate.CreateDelegate(apply,
                    thunk.GetMethod("Apply", BindingFlags.Public | BindingFlags.Static));
                d_release = (Action<Material>)Release;
                s_bound = true;
                EasyBakeLog.Debug("[Water] FAT water look: BrilaDor's water look host "
                    + "found (API v1)");
            }
            catch (Exception e)
            {
                // Any exception leaves the provider unbound for the rest of the session.
                s_bound = false;
                EasyBakeLog.Debug("[Water] FAT water look: binding failed: "
                    + (e.InnerException ?? e).Message);
            }
        }

        /// <summary>FAT asks this whether EBM provides right now: only while EBM
        /// draws the water.</summary>
        private static bool ActiveNow() { return EbmWater.Active; }

        // ---- the two FAT calls a body makes, with the shapes boxed ----------

        /// <summary>One material per (source material, kind). A material whose shader
        /// EBM's water can take is flipped straight to it; anything else wears EBM's
        /// zone template, with the source's colours mapped onto it.</summary>
        private static readonly Dictionary<long, Material> s_cache = new Dictionary<long, Material>();
        /// <summary>
        /// This is the reverse of s_cache, so Release and Built can tell the materials minted here.
        /// </summary>
        private static readonly Dictionary<Material, long> s_keyOf = new Dictionary<Material, long>();

        private static Material BuildBoxed(object req)
        {
            var original = f_original.GetValue(req) as Material;
            int kind = Convert.ToInt32(f_kind.GetValue(req));
            var ebm = EbmIndirectAssets.WaterShader;
            // Returning null is the answer FAT gets while EBM isn't drawing water, or when its
            // shader isn't loaded.
            if (original == null || ebm == null || !EbmWater.Active) return null;

            // The instance ID is shifted 8 bits, with kind in the low byte. For example, ID 5 and
            // kind 2 give 1282. Only the low 8 bits of kind count.
            long key = ((long)original.GetInstanceID() << 8) | (uint)(kind & 0xff);
            // A destroyed Unity material compares equal to null, so a cached one that was
            // destroyed is rebuilt.
            if (s_cache.TryGetValue(key, out var kept) && kept != null) return kept;

            Material made;
            // Copying the original keeps all its properties; only the shader is swapped.
            if (EbmWater.TakeableShader(original.shader) || original.shader == ebm)
            {
                // The shader takes it as it stands; the flip is immediate.
                made = new Material(original) { name = original.name + " (EBM/Water, FAT)" };
                made.shader = ebm;
            }
            else
            {
                // Any other water: start from EBM's zone template and map the colours over.
                var sea = EbmWater.ZoneTemplate();
                if (sea == null) { s_waitingTemplate = true; return null; } // ask again at the next zone swap
                made = new Material(sea) { name = original.name + " (EBM/Water from sea, FAT)" };
                MapInland(original, made);
            }

            // When the shader has _IsLod, every material handed to FAT has it at 0.
            if (made.HasProperty(P_IsLod)) made.SetFloat(P_IsLod, 0f);
            EbmWater.ForProvidedMaterial(made);
            s_cache[key] = made;
            // Both maps are written together; Release removes from both.
            s_keyOf[made] = key;
            return made;
        }

        /// <summary>Copies the source's water colours onto the matching properties of
        /// EBM's water, where both sides have them.</summary>
        private static void MapInland(Material from, Material to)
        {
            bool hasShallow = from.HasProperty("_ShallowColor"), hasDeep = from.HasProperty("_DeepColor");
            if (hasShallow) Set(to, "_ColorBottomShallow", from.GetColor("_ShallowColor"));
            if (hasDeep) Set(to, "_ColorBottom", from.GetColor("_DeepColor"));
            // _ColorTop is the midpoint. For example, shallow (0, 0.4, 0.6) and deep (0, 0.1, 0.3)
            // give (0, 0.25, 0.45).
            if (hasShallow && hasDeep)
                Set(to, "_ColorTop", Color.Lerp(from.GetColor("_ShallowColor"),
                    from.GetColor("_DeepColor"), 0.5f));
            if (from.HasProperty("_FoamColor")) Set(to, "_FoamColor", from.GetColor("_FoamColor"));
            if (from.HasProperty("_ReflTint")) Set(to, "_SurfaceColor", from.GetColor("_ReflTint"));
            if (from.HasProperty("_UwTint")) Set(to, "_UnderwaterTint", from.GetColor("_UwTint"));
        }

        private static void Set(Material m, string p, Color c)
        {
            // A property EBM's water lacks is skipped, so its template value stays.
            if (m.HasProperty(p)) m.SetColor(p, c);
        }

        /// <summary>Sets the water's volume size per renderer: the body's size when
        /// given, the width of the renderer's bounds otherwise (nothing if neither).</summary>
        private static void ApplyBoxed(Renderer r, object req)
        {
            if (r == null) return;
            float size = Convert.ToSingle(f_bodySize.GetValue(req));
            // A body size of 0.001 or less counts as not given.
            if (size <= 0.001f) size = ((Bounds)f_bounds.GetValue(req)).size.x;
            if (size <= 0.001f) return;
            if (s_mpb == null) s_mpb = new MaterialPropertyBlock();
            // The block is shared across renderers. Reading first keeps the renderer's other
            // per-instance values.
            r.GetPropertyBlock(s_mpb);
            s_mpb.SetFloat(P_VolumeSize, size);
            r.SetPropertyBlock(s_mpb);
        }

        private static void Release(Material m)
        {
            if (m == null) return;
            // Only materials found in s_keyOf are destroyed, after they leave both maps.
            if (s_keyOf.TryGetValue(m, out long k)) { s_keyOf.Remove(m); s_cache.Remove(k); }
            else return; // a foreign material: never destroy one we did not make
            UnityEngine.Object.Destroy(m);
        }

        private static class Thunk<TReq>
        {
            public static Material Build(TReq r) { return BuildBoxed(r); }
            public static void Apply(Renderer rend, TReq r) { ApplyBoxed(rend, r); }
        }
    }
}
