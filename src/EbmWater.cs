using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using BelriNia.EasyBake.Indirect;

namespace BelriNia.EasyBake
{
    // The water shader owner: with WaterShader on and EBM/Water loaded, every zone water tile
    // whose material is on the game's water shader (Custom/Water) is moved to EBM/Water; the
    // owners that registered a per-material callback (the water globals) are applied to every
    // such material, and to the ones other providers mint. Off puts each material back on its
    // own shader. The verify twin only counts what would move.
    internal static class EbmWater
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<bool> Verify;

        private const string GameWaterShader = "Custom/Water";
        // Material -> the shader it had before the swap.
        private static readonly Dictionary<Material, Shader> s_swapped = new Dictionary<Material, Shader>();
        private static readonly Dictionary<string, Action<Material>> s_owners = new Dictionary<string, Action<Material>>();
        private static readonly List<Material> s_provided = new List<Material>();
        private static Material s_template;
        private static float s_nextPass;
        private static int s_ownerSaid = -1, s_verifyCount = -1;

        internal static void Bind(ConfigFile config)
        {
            On = EbmConfigMove.Bind(config, "40 - Shaders", "WaterShader", true,
                "Zone water is drawn with EBM's water shader (EBM/Water), which the water colour, foam, reflection and wave settings drive. Off = the game's water shader.");
            Verify = EbmConfigMove.Bind(config, "90 - Debugging", "WaterShaderVerify", false,
                "Test twin of WaterShader: nothing changes; the log counts the water tiles EBM would draw. Off = no test.");
        }

        private static bool Wanted => On != null && On.Value && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>True while EBM draws the water: the key is on and EBM/Water is loaded.</summary>
        internal static bool Active
        {
            get
            {
                string why;
                return Wanted && EbmIndirectAssets.Water(out why) != null;
            }
        }

        internal static bool TakeableShader(Shader shader) { return shader != null && shader.name == GameWaterShader; }

        /// <summary>A zone tile's water material on EBM/Water, the pattern for other water; null until a tile was moved.</summary>
        internal static Material ZoneTemplate() { return s_template != null ? s_template : null; }

        /// <summary>Another provider's material on EBM/Water: the owners are applied to it too.</summary>
        internal static void ForProvidedMaterial(Material m)
        {
            if (m == null) return;
            if (!s_provided.Contains(m)) s_provided.Add(m);
            ApplyOwners(m);
        }

        internal static void RegisterOwner(string owner, Action<Material> perMaterial)
        {
            if (owner == null || perMaterial == null) return;
            s_owners[owner] = perMaterial;
            EasyBakeLog.Info("[Water] water globals owner registered: " + owner);
            foreach (Material m in s_swapped.Keys) Apply(owner, perMaterial, m);
            foreach (Material m in s_provided) Apply(owner, perMaterial, m);
        }

        private static void ApplyOwners(Material m)
        {
            foreach (KeyValuePair<string, Action<Material>> o in s_owners) Apply(o.Key, o.Value, m);
        }

        private static void Apply(string owner, Action<Material> perMaterial, Material m)
        {
            if (m == null) return;
            try { perMaterial(m); }
            catch (Exception e) { EasyBakeLog.Warn("[Water] owner " + owner + " threw on " + m.name + ": " + e.Message); }
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < s_nextPass) return;
            s_nextPass = now + 1f;
            s_provided.RemoveAll(m => m == null);
            bool active = Active;
            if (active != (s_ownerSaid == 1))
            {
                s_ownerSaid = active ? 1 : 0;
                EasyBakeLog.Info(active ? "[Water] water shader owner: EBM/Water (zone water tiles)" : "[Water] water shader owner: the game (WaterShader off or EBM/Water not loaded)");
            }
            if (!active && s_swapped.Count > 0) ReleaseAll();
            bool verify = Verify != null && Verify.Value;
            if (!active && !verify) return;
            string why;
            Shader ours = EbmIndirectAssets.Water(out why);
            int would = 0;
            foreach (WaterVolume v in WaterVolume.Instances)
            {
                if (!WaterHideBuried.IsZoneTile(v)) continue;
                Material mat = v.m_waterSurface.sharedMaterial;
                if (mat == null || !(s_swapped.ContainsKey(mat) || TakeableShader(mat.shader))) continue;
                would++;
                if (!active || s_swapped.ContainsKey(mat)) continue;
                s_swapped[mat] = mat.shader;
                mat.shader = ours;
                if (s_template == null) s_template = mat;
                ApplyOwners(mat);
            }
            if (verify && would != s_verifyCount)
            {
                s_verifyCount = would;
                EasyBakeLog.Info("[Water] WaterShaderVerify: " + would + " zone water material(s) " + (active ? "moved" : "would move") + " to EBM/Water");
            }
        }

        // Every moved material goes back to its own shader.
        private static void ReleaseAll()
        {
            foreach (KeyValuePair<Material, Shader> e in s_swapped) if (e.Key != null) e.Key.shader = e.Value;
            s_swapped.Clear();
            s_template = null;
        }
    }
}
