/*
 * Holds snow caps that other code registers per building prefab and draws them over baked
 * instances. Set creates or replaces a prefab's cap. SetVariant and SetKeepUnderLayer then change
 * it only when called with the same owner string. Draw runs per baked group: it takes each
 * instance's cap level and variant from EbmSnowStore, sorts the instances into shared per-variant
 * matrix lists, and issues instanced draws. NoteApi separately sums call counts and timings for
 * five API entry points.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    // Snow caps other mods register for building pieces (EbmApi.SetPieceCapMesh/Variant): drawn on the baked
    // instances whose piece has a cap level above 0, one instanced draw per prefab and variant.
    internal static class PieceCaps
    {
        /// <summary>
        /// One registration per prefab hash. Set fills variant 0, and SetVariant adds or removes
        /// the rest.
        /// </summary>
        private sealed class Cap
        {
            public string Owner;
            public Material Material;
            public bool Shadows, KeepUnderLayer;
            /// <summary>
            /// toRoot is applied last, after the instance matrix and the inverse of the group's
            /// LocalOffset, so it maps cap-mesh space into the prefab root's space.
            /// </summary>
            public readonly Dictionary<int, (Mesh mesh, Matrix4x4 toRoot)> Variants = new Dictionary<int, (Mesh, Matrix4x4)>();
        }

        internal static ConfigEntry<bool> Enabled;
        private static readonly Dictionary<int, Cap> s_caps = new Dictionary<int, Cap>();
        /// <summary>
        /// Variant-keyed lists shared by every Draw call. Draw clears them rather than reallocating
        /// them, and empty lists stay in the table and are skipped.
        /// </summary>
        private static readonly Dictionary<int, List<Matrix4x4>> s_lists = new Dictionary<int, List<Matrix4x4>>();
        /// <summary>
        /// Indexed by API code 0 to 4, parallel to s_apiNames.
        /// </summary>
        private static readonly long[] s_apiTicks = new long[5];
        private static readonly int[] s_apiCalls = new int[5];
        private static readonly string[] s_apiNames = { "variant", "override", "cap snow", "draws cap", "cap level" };
        private static bool s_layerTops;
        /// <summary>
        /// s_drawn counts the frame in s_drawnFrame, and s_drawnLast holds the previous frame's
        /// total.
        /// </summary>
        private static int s_drawnFrame = -1, s_drawn, s_drawnLast;
        private static float s_nextSay;

        internal static void Bind(ConfigFile config)
        {
            Enabled = EbmConfigMove.Bind(config, "08 - Snow And Seasons", "PieceCaps", true,
                "Draw the snow caps a season mod registers for baked building pieces on the baked pieces themselves. Off = baked pieces show no cap.");
        }

        /// <summary>
        /// Needs the config bound and on, plus at least one registered cap.
        /// </summary>
        internal static bool Active => Enabled != null && Enabled.Value && s_caps.Count > 0;
        internal static bool PieceCapsActive => Active;
        /// <summary>Caps drawn in the last full frame.</summary>
        internal static int PieceCapsDrawn => s_drawnFrame == Time.frameCount ? s_drawnLast : s_drawn;

        /// <summary>
        /// Replaces any cap already on the prefab whoever owned it, which drops its variants and
        /// its KeepUnderLayer flag.
        /// </summary>
        internal static bool Set(string owner, string prefab, Mesh mesh, Matrix4x4 capToRoot, Material material, bool castShadows)
        {
            if (string.IsNullOrEmpty(prefab) || mesh == null || material == null) return false;
            var cap = new Cap { Owner = owner, Material = InstanceDefinition.InstancingMaterialPublic(material), Shadows = castShadows };
            cap.Variants[0] = (mesh, capToRoot);
            s_caps[prefab.GetStableHashCode()] = cap;
            ZoneTracker.MarkAllSnowDirty();
            return true;
        }

        internal static bool SetVariant(string owner, string prefab, int variant, Mesh mesh, Matrix4x4 capToRoot)
        {
            // Works only after Set by the same owner. A null mesh removes the variant, and once
            // variant 0 is removed, instances whose variant is missing are no longer drawn.
            if (string.IsNullOrEmpty(prefab) || !s_caps.TryGetValue(prefab.GetStableHashCode(), out Cap cap) || cap.Owner != owner) return false;
            if (mesh == null) cap.Variants.Remove(variant);
            else cap.Variants[variant] = (mesh, capToRoot);
            return true;
        }

        internal static void Clear(string owner)
        {
            // Keys are gathered first because a Dictionary cannot be modified while it is being
            // enumerated.
            var gone = new List<int>();
            foreach (var kv in s_caps) if (kv.Value.Owner == owner) gone.Add(kv.Key);
            foreach (int k in gone) s_caps.Remove(k);
        }

        internal static void SetKeepUnderLayer(string owner, string prefab, bool keep)
        {
            if (!string.IsNullOrEmpty(prefab) && s_caps.TryGetValue(prefab.GetStableHashCode(), out Cap cap) && cap.Owner == owner) cap.KeepUnderLayer = keep;
        }

        /// <summary>While a snow layer draws the tops, only caps asked to stay under it are drawn.</summary>
        internal static void LayerOwnerChanged(bool drawsTops) { s_layerTops = drawsTops; }

        /// <summary>Whether EBM draws a cap for this piece: its prefab has one and the bake draws the piece.</summary>
        internal static bool DrawsCap(GameObject piece)
        {
            if (!Active || piece == null) return false;
            // Both must hold: a cap is registered for the prefab name's hash, and the piece
            // carries EasyBakeSuppressedVisuals.
            return s_caps.ContainsKey(Utils.GetPrefabName(piece).GetStableHashCode()) && piece.GetComponent<EasyBakeSuppressedVisuals>() != null;
        }

        internal static void NoteApi(int code, long t0)
        {
            if (code < 0 || code >= s_apiCalls.Length) return;
            s_apiCalls[code]++;
            s_apiTicks[code] += Stopwatch.GetTimestamp() - t0;
            float now = Time.unscaledTime;
            // Reports at most once per 30 s of unscaled time. Because s_nextSay starts at 0, the
            // first call reports at once. Counters reset after each report even when debug logging
            // is off.
            if (now < s_nextSay) return;
            s_nextSay = now + 30f;
            if (EasyBakeLog.DebugOn())
            {
                var sb = new System.Text.StringBuilder("[PieceCaps] API last 30 s:");
                for (int i = 0; i < s_apiCalls.Length; i++)
                    sb.Append(' ').Append(s_apiNames[i]).Append(' ').Append(s_apiCalls[i]).Append(" (").Append((s_apiTicks[i] * 1000.0 / Stopwatch.Frequency).ToString("0.00")).Append(" ms);");
                EasyBakeLog.Debug(sb.ToString());
            }
            System.Array.Clear(s_apiCalls, 0, s_apiCalls.Length);
            System.Array.Clear(s_apiTicks, 0, s_apiTicks.Length);
        }

        /// <summary>The caps of one baked group: each instance with a cap level above 0, at piece * capToRoot.</summary>
        internal static void Draw(ZoneInstanceGroup g)
        {
            // Rolls the counter on the first Draw of a new frame, before any early return, so that
            // frame's skipped groups still roll it over.
            if (s_drawnFrame != Time.frameCount) { s_drawnFrame = Time.frameCount; s_drawnLast = s_drawn; s_drawn = 0; }
            // While a snow layer draws the tops, only caps flagged KeepUnderLayer are drawn.
            if (!Active || g.Count == 0 || !s_caps.TryGetValue(g.PrefabHash, out Cap cap) || (s_layerTops && !cap.KeepUnderLayer)) return;
            // The inverse offset takes each instance matrix back to the piece root, where toRoot
            // then applies.
            Matrix4x4 toPiece = g.Definition.LocalOffset.inverse;
            foreach (var l in s_lists.Values) l.Clear();
            for (int i = 0; i < g.Count; i++)
            {
                if (!EbmSnowStore.TryGetCapSnowLevel(g.Identities[i], out float level) || level <= 0f) continue;
                int v = EbmSnowStore.CapVariantOf(g.Identities[i]);
                // An unregistered variant falls back to variant 0. If variant 0 is missing too,
                // the instance is skipped.
                if (!cap.Variants.TryGetValue(v, out var variant)) { v = 0; if (!cap.Variants.TryGetValue(0, out variant)) continue; }
                if (!s_lists.TryGetValue(v, out List<Matrix4x4> list)) s_lists[v] = list = new List<Matrix4x4>();
                list.Add(g.Matrices[i] * toPiece * variant.toRoot);
            }
            var rp = new RenderParams(cap.Material) { shadowCastingMode = cap.Shadows ? ShadowCastingMode.On : ShadowCastingMode.Off, receiveShadows = true, worldBounds = g.WorldBounds };
            foreach (var kv in s_lists)
            {
                if (kv.Value.Count == 0) continue;
                // Draws go in chunks of at most 1023. For example, 2500 instances give calls
                // starting at 0, 1023 and 2046 with counts of 1023, 1023 and 454.
                for (int b = 0; b < kv.Value.Count; b += 1023)
                    Graphics.RenderMeshInstanced(rp, cap.Variants[kv.Key].mesh, 0, kv.Value, instanceCount: Mathf.Min(1023, kv.Value.Count - b), startInstance: b);
                // Counts instances drawn, not draw calls.
                s_drawn += kv.Value.Count;
            }
        }
    }
}
