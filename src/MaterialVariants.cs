/*
 * Maps a renderer's per-object copy of a material back to the shared material it was made from, so
 * copies that look the same share one material in a bake. SharedSource searches world variations
 * on the renderer and its parents, then piece variations on the renderer's own object, then a
 * material held by MeshCacheStore; a candidate is accepted only through SameLook, which requires
 * the copy's name without the suffix and the copy's shader. VariationMaterials lists every
 * material those variations can swap in, and SwapPending reports whether a swap has yet to happen.
 * SharedSource and SwapPending refill two shared scratch lists instead of allocating, so one call
 * has to finish before the next starts.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelriNia.EasyBake
{
    // Material variants: a renderer's instanced "(Instance)" copy of a variation material is
    // resolved back to the shared source material, matched by name and shader, so each
    // distinct variant in a bake collapses to one shared material.
    internal static class MaterialVariants
    {
        internal const float WaitLimitSeconds = 10f;
        private const string InstanceSuffix = " (Instance)";

        /// <summary>
        /// Returns material unchanged when it is null or not a copy. Example: 'Wood (Instance)'
        /// whose parent world variation lists a 'Wood' material with the same shader resolves to
        /// that 'Wood'.
        /// </summary>
        internal static UnityEngine.Material SharedSource(UnityEngine.MeshRenderer mr, UnityEngine.Material material)
        {
            if (material == null || !material.name.EndsWith(InstanceSuffix, System.StringComparison.Ordinal))
                return material;
            string baseName = StripInstance(material.name);

            // includeInactive is true, so disabled variation components still count, and the
            // search includes the renderer's own object.
            mr.GetComponentsInParent<MaterialVariationWorld>(true, s_worldScratch);
            for (int w = 0; w < s_worldScratch.Count; w++)
            {
                List<MaterialVariationSettings> variations = s_worldScratch[w].m_variations;
                if (variations == null)
                    continue;
                for (int v = 0; v < variations.Count; v++)
                {
                    UnityEngine.Material m = Match(variations[v].m_materials, baseName, material);
                    if (m != null)
                        return m;
                }
            }
            // Only components on the renderer's own object are checked here, unlike the parent
            // search above.
            mr.GetComponents<MaterialVariation>(s_pieceScratch);
            bool pieceHasVariations = s_pieceScratch.Count > 0;
            for (int p = 0; p < s_pieceScratch.Count; p++)
            {
                List<MaterialVariation.MaterialEntry> matsEntries = s_pieceScratch[p].m_materials;
                if (matsEntries == null)
                    continue;
                for (int i = 0; i < matsEntries.Count; i++)
                {
                    UnityEngine.Material m = matsEntries[i]?.m_material;
                    if (SameLook(m, baseName, material))
                        return m;
                }
            }
            // With no variation components at all the copy is kept and the cache is not asked; the
            // cache is only a fallback when variations exist but none of their materials matched.
            if (s_worldScratch.Count == 0 && !pieceHasVariations)
                return material;

            // Fall back to a material the mesh cache already holds for this copy.
            UnityEngine.Material cached = MeshCacheStore.FindMaterial(MeshCacheStore.MaterialKey(material, baseName));
            // The cached material passes through SameLook as well, so it is used only if it has
            // the base name and the copy's shader.
            if (cached == null || !SameLook(cached, baseName, material))
                return material;
            return cached;
        }

        // Every non-null material any world or piece variation under the root can swap in.
        internal static IEnumerable<UnityEngine.Material> VariationMaterials(UnityEngine.GameObject root)
        {
            // Includes inactive children; materials are yielded lazily as the caller iterates,
            // world variations first, and duplicates are not removed.
            MaterialVariationWorld[] world = root.GetComponentsInChildren<MaterialVariationWorld>(true);
            for (int i = 0; i < world.Length; i++)
            {
                List<MaterialVariationSettings> variations = world[i].m_variations;
                if (variations == null)
                    continue;
                for (int v = 0; v < variations.Count; v++)
                {
                    MaterialVariationSettings setting = variations[v];
                    if (setting.m_materials == null)
                        continue;
                    for (int j = 0; j < setting.m_materials.Length; j++)
                    {
                        UnityEngine.Material m = setting.m_materials[j];
                        if (m != null)
                            yield return m;
                    }
                }
            }
            MaterialVariation[] piece = root.GetComponentsInChildren<MaterialVariation>(true);
            for (int i = 0; i < piece.Length; i++)
            {
                List<MaterialVariation.MaterialEntry> entries = piece[i].m_materials;
                if (entries == null)
                    continue;
                for (int j = 0; j < entries.Count; j++)
                {
                    UnityEngine.Material m = entries[j]?.m_material;
                    if (m != null)
                        yield return m;
                }
            }
        }

        // Whether any material variation on the piece still has its swap pending: an enabled
        // world variation, or a piece variation that is not set yet and still has checks left.
        internal static bool SwapPending(Component piece)
        {
            // Only active components are searched here, and a world variation counts as pending
            // just by being enabled.
            if (piece == null)
                return false;
            piece.GetComponentsInChildren<MaterialVariationWorld>(false, s_worldScratch);
            for (int i = 0; i < s_worldScratch.Count; i++)
                if (s_worldScratch[i].enabled)
                    return true;
            piece.GetComponentsInChildren<MaterialVariation>(false, s_pieceScratch);
            for (int i = 0; i < s_pieceScratch.Count; i++)
            {
                MaterialVariation v = s_pieceScratch[i];
                if (IsSet(v))
                    continue;
                // m_checks reaching 5 is the variation's "give up" state.
                if (Checks(v) < 5)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Harmony field references read the variation's fields directly; each is bound once and
        /// called like a function, as in IsSet(v).
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<MaterialVariation, bool> IsSet =
            HarmonyLib.AccessTools.FieldRefAccess<MaterialVariation, bool>("m_isSet");
        private static readonly HarmonyLib.AccessTools.FieldRef<MaterialVariation, int> Checks =
            HarmonyLib.AccessTools.FieldRefAccess<MaterialVariation, int>("m_checks");

        /// <summary>
        /// Removes repeated suffixes too, so 'Stone (Instance) (Instance)' becomes 'Stone'.
        /// </summary>
        internal static string StripInstance(string name)
        {
            while (name.EndsWith(" (Instance)", System.StringComparison.Ordinal))
                name = name.Substring(0, name.Length - " (Instance)".Length);
            return name;
        }

        private static UnityEngine.Material Match(UnityEngine.Material[] candidates, string baseName, UnityEngine.Material copy)
        {
            if (candidates == null)
                return null;
            for (int i = 0; i < candidates.Length; i++)
            {
                UnityEngine.Material m = candidates[i];
                if (SameLook(m, baseName, copy))
                    return m;
            }
            return null;
        }

        // The accepted source must carry the copy's base name and the copy's shader.
        private static bool SameLook(UnityEngine.Material src, string baseName, UnityEngine.Material copy)
        {
            // A null source never matches; the name test is an exact, case-sensitive string
            // comparison.
            if (src == null || src.name != baseName)
                return false;
            if (src.shader != copy.shader)
                return false;
            return true;
        }

        private static readonly List<MaterialVariationWorld> s_worldScratch = new List<MaterialVariationWorld>();
        private static readonly List<MaterialVariation> s_pieceScratch = new List<MaterialVariation>();
    }
}
