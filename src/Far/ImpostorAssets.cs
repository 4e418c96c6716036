/*
 * Loads the impostor shaders and the cull compute from an asset bundle embedded in the assembly,
 * once per session, and explains any failure in Why. After the first call, Ready only rechecks the
 * loaded fields, so a failed load is never retried.
 */
using System;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    // The far impostor bundle: the impostor shaders (plain, mid, pack) and the cull
    // compute, embedded and loaded once per session. Missing or unsupported = GPU
    // impostors off, with the reason in Why.
    internal static class ImpostorAssets
    {
        private const string BundleName = "lanriliaimpostor";

        internal static Shader Impostor, Mid, Pack;
        internal static ComputeShader Cull;
        internal static string Why;

        private static bool s_tried;

        internal static bool Ready()
        {
            if (s_tried) return Impostor != null && Pack != null && Cull != null && Impostor.isSupported && Pack.isSupported;
            s_tried = true;
            var asm = typeof(ImpostorAssets).Assembly;
            string res = null;
            foreach (var name in asm.GetManifestResourceNames())
                if (name == BundleName || name.EndsWith("." + BundleName, StringComparison.Ordinal)) res = name;
            if (res == null) { Why = "no embedded lanriliaimpostor bundle in this EBM"; return false; }
            // The bundle is unloaded with false in the finally, on success or failure, which
            // releases the bundle while keeping the assets already loaded from it.
            AssetBundle ab = null;
            try
            {
                using (var s = asm.GetManifestResourceStream(res))
                using (var ms = new System.IO.MemoryStream())
                {
                    // The stream is copied into memory because LoadFromMemory takes a byte array.
                    s.CopyTo(ms);
                    ab = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (ab == null) { Why = "lanriliaimpostor did not load"; return false; }
                Impostor = ab.LoadAsset<Shader>("LanriLiaImpostor");
                Mid      = ab.LoadAsset<Shader>("LanriLiaImpostorMid");
                Pack     = ab.LoadAsset<Shader>("LanriLiaImpostorPack");
                Cull     = ab.LoadAsset<ComputeShader>("LanriLiaImpostorCull");
            }
            catch (Exception e) { Why = "lanriliaimpostor failed: " + e.Message; return false; }
            finally { if (ab != null) ab.Unload(false); }
            if (Impostor == null || Pack == null || Cull == null)
            {
                // Names the first missing asset, checked in the order impostor, pack, cull. The
                // mid shader is optional and is not checked here or for support.
                Why = "lanriliaimpostor lacks " + (Impostor == null ? "the impostor shader" : Pack == null ? "the pack shader" : "the cull compute");
                return false;
            }
            if (!Impostor.isSupported || !Pack.isSupported)
            { Why = "the impostor shaders are not supported on this GPU"; return false; }
            EasyBakeLog.Debug("[FarImpostors] shaders loaded: " + Impostor.name + ", " + (Mid != null ? Mid.name : "no mid shader") + ", " + Pack.name + ", cull compute");
            return true;
        }
    }
}
