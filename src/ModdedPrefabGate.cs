/*
 * Keeps a per-prefab verdict cache that the bake path queries through Refuses, plus the data the
 * verdict rests on: the captured list of the game's prefabs, an index of the shaders and keywords
 * they use, and the shaders known to replace them at runtime. Swap shaders become known three
 * ways: registered by another mod through RegisterSwap, observed by bracketing a swap with
 * BeforeSwap and AfterSwap, or asked for once more during a judgement. Each newly known swap
 * shader drops the cached refusals so those prefabs are judged again. An optional provider
 * callback supplies bundle names for the skip log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Decides whether a prefab's meshes may be baked. The game's own prefabs are recorded at the
    // scene's Awake, before any mod adds its own; any other prefab is judged at its first bake,
    // against the shaders and keywords the game's own pieces use, unless the config skips or bakes
    // modded prefabs outright or the allowlist names it.
    [HarmonyPatch]
    internal static class ModdedPrefabGate
    {
        /// <summary>
        /// Mode returns exactly one of these three, so the comparisons in RefusesUncached see no
        /// other value.
        /// </summary>
        internal const string Checked = "Checked";
        internal const string Skip = "Skip";
        internal const string Bake = "Bake";

        /// <summary>
        /// Prefab stable hash to verdict: a null value is a cached pass, a string is the refusal
        /// reason. Only DropRefusalsForNewSwap removes entries, and only refusals.
        /// </summary>
        private static readonly Dictionary<int, string> s_refusals = new Dictionary<int, string>();
        /// <summary>
        /// Scratch lists: s_slots is refilled by GetSharedMaterials in WhyUnsafe, BeforeSwap and
        /// IndexVanillaShaders, and s_texIds by WhyUnsafe, so no caller may hold their contents
        /// across another call that refills them.
        /// </summary>
        private static readonly List<Material> s_slots = new List<Material>();
        private static readonly List<int> s_texIds = new List<int>();
        /// <summary>
        /// Null until CaptureVanilla runs; Refuses treats a null set as refusing nothing.
        /// </summary>
        private static HashSet<int> s_vanilla;
        private static List<GameObject> s_vanillaPrefabs;
        /// <summary>
        /// Built once by IndexVanillaShaders; s_vanillaKeywords gets an entry for every shader
        /// added to s_vanillaShaders, which the dictionary lookups below rely on.
        /// </summary>
        private static HashSet<Shader> s_vanillaShaders;
        private static Dictionary<Shader, HashSet<string>> s_vanillaKeywords;
        /// <summary>
        /// Parsed allowlist and the config text it came from, compared so the set is rebuilt only
        /// when the text changes.
        /// </summary>
        private static HashSet<string> s_allow;
        private static string s_allowFrom;

        // Runs first, so the prefab lists still hold only the game's own prefabs.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void CaptureVanilla(ZNetScene __instance)
        {
            // Only the first Awake records; later calls keep the original set.
            if (s_vanilla != null || __instance == null)
            {
                return;
            }
            s_vanilla = new HashSet<int>();
            s_vanillaPrefabs = new List<GameObject>();
            foreach (List<GameObject> list in new[] { __instance.m_prefabs, __instance.m_nonNetViewPrefabs })
            {
                if (list == null)
                {
                    continue;
                }
                foreach (GameObject prefab in list)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    // Prefabs are keyed by the stable hash of their name, the same key Refuses
                    // computes and caches under.
                    s_vanilla.Add(StringExtensionMethods.GetStableHashCode(prefab.name));
                    s_vanillaPrefabs.Add(prefab);
                }
            }
            EasyBakeLog.Debug(string.Format("[EBM] {0} vanilla prefab(s) recorded before the mods add theirs; any other prefab is checked before it bakes ({1}).", s_vanilla.Count, Mode));
            try
            {
                IndexVanillaShaders();
                EasyBakeLog.Debug("[EBM] shader index built on the loading screen (ZNetScene.Awake)");
            }
            catch (Exception exception)
            {
                EasyBakeLog.Debug("[EBM] shader index at load failed (" + exception.Message + "); it is built on first use instead");
                // Nulling both lets the next IndexVanillaShaders call start over instead of taking
                // a half-built index as done.
                s_vanillaShaders = null;
                s_vanillaKeywords = null;
            }
            try
            {
                // Registrations made earlier found no usable index and learned nothing; this
                // retries them now that it exists.
                LearnSwapsUpFront("ZNetScene.Awake", null);
            }
            catch (Exception exception)
            {
                EasyBakeLog.Debug("[EBM] up-front swap learning failed: " + exception.Message);
            }
        }

        // Lets another mod announce a shader it swaps onto the game's pieces at runtime, so materials
        // drawn with it are judged as the game's own shader. A registration with no shader name or
        // flag withdraws the owner's earlier one.
        internal static void RegisterSwap(string owner, string shaderName, Func<bool> active, Func<Shader> ensureLoaded)
        {
            if (string.IsNullOrEmpty(owner))
            {
                return;
            }
            // An owner holds at most one registration; registering again replaces it.
            s_swapSources.RemoveAll(s => s.Owner == owner);
            if (!string.IsNullOrEmpty(shaderName) && active != null)
            {
                s_swapSources.Add(new SwapSource { Owner = owner, ShaderName = shaderName, Active = active, Ensure = ensureLoaded });
                EasyBakeLog.Debug("[EBM] up-front swap learning: " + owner + " registered '" + shaderName + "'");
                try
                {
                    // Returns false until the shader index exists, in which case the Awake attempt
                    // picks the registration up.
                    LearnSwapsUpFront("registration", null);
                }
                catch
                {
                    // Covered by the startup and first-judgement attempts.
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the registered shader name.
        /// </summary>
        private static bool IsRegisteredSwapName(string name)
        {
            for (int i = 0; i < s_swapSources.Count; i++)
            {
                if (s_swapSources[i].ShaderName == name)
                {
                    return true;
                }
            }
            return false;
        }

        // Asks each registered mod whether its swap is on and, if so, for its shader; falls back to the
        // shader just seen or Shader.Find by name.
        private static bool LearnSwapsUpFront(string where, Shader seen)
        {
            // Without the index there are no game keywords to copy, so nothing can be learned yet.
            if (s_vanillaShaders == null)
            {
                return false;
            }
            bool learned = false;
            for (int i = 0; i < s_swapSources.Count; i++)
            {
                SwapSource source = s_swapSources[i];
                bool active;
                try
                {
                    // A flag that throws skips only that source for this pass.
                    active = source.Active();
                }
                catch (Exception exception)
                {
                    EasyBakeLog.Debug("[EBM] " + source.Owner + "'s swap flag threw: " + exception.Message);
                    continue;
                }
                if (!active)
                {
                    continue;
                }
                Shader shader = null;
                if (source.Ensure != null)
                {
                    try { shader = source.Ensure(); } catch (Exception exception) { EasyBakeLog.Debug("[EBM] " + source.Owner + "'s shader loader threw: " + exception.Message); }
                }
                if (shader == null)
                {
                    shader = seen != null && seen.name == source.ShaderName ? seen : Shader.Find(source.ShaderName);
                }
                if (shader != null)
                {
                    // The |= keeps learned true once any source adds a new shader, so refusals are
                    // dropped once per pass, not once per source.
                    learned |= LearnSwap(shader, source.Owner + " (registered swap)", where);
                }
            }
            if (learned)
            {
                DropRefusalsForNewSwap();
            }
            return learned;
        }

        // Gives the swap shader the keywords of the game's swap-source shaders; true when the shader is
        // new, so judgements already taken may have changed.
        private static bool LearnSwap(Shader swap, string owner, string where)
        {
            if (s_swapShaders.ContainsKey(swap))
            {
                return false;
            }
            // Example: if the game's pieces set keywords {A, B} on Custom/Piece and {C} on
            // Standard, the swap shader is allowed {A, B, C}.
            HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);
            List<string> seen = new List<string>();
            foreach (Shader v in s_vanillaShaders)
            {
                // Matched by name against SwapSources; s_vanillaKeywords[v] exists because both
                // collections are filled together.
                if (v != null && Array.IndexOf(SwapSources, v.name) >= 0)
                {
                    foreach (string k in s_vanillaKeywords[v])
                    {
                        keywords.Add(k);
                    }
                    seen.Add(v.name);
                }
            }
            if (seen.Count == 0)
            {
                // None of the game's own prefabs use a swap source, so there is nothing to judge by.
                return false;
            }
            // Stored only past the check above, so a shader that returned false there is tried
            // again on the next attempt.
            s_swapShaders[swap] = keywords;
            EasyBakeLog.Debug("[EBM] modded-prefab check: shader '" + swap.name + "' learned up front from " + owner + " at " + where + ": materials on it are judged as the game's " + string.Join(" / ", seen.ToArray()));
            return true;
        }

        private static void DropRefusalsForNewSwap()
        {
            // Refusals may have hinged on the unknown shader, so they are judged again.
            int purged = 0;
            // Keys are copied first because entries are removed inside the loop. Cached passes
            // (null values) stay, since a newly known shader only widens what passes.
            foreach (int key in new List<int>(s_refusals.Keys))
            {
                if (s_refusals[key] != null)
                {
                    s_refusals.Remove(key);
                    purged++;
                }
            }
            int instances = InstanceDefinitionCache.ForgetRejections();
            EasyBakeLog.Debug("[EBM] new swap shader: " + purged + " refused prefab(s) and " + instances + " rejected instancing definition(s) will be judged again");
        }

        private static string Mode
        {
            get
            {
                // Unknown text in the config reads as the default
                string mode = BelriNiaPlugin.BatchingModdedPrefabs?.Value ?? Checked;
                // Case-insensitive, so "skip" and "SKIP" both select Skip.
                if (mode.Equals(Skip, StringComparison.OrdinalIgnoreCase)) return Skip;
                if (mode.Equals(Bake, StringComparison.OrdinalIgnoreCase)) return Bake;
                return Checked;
            }
        }

        // Whether baking refuses the prefab; the verdict is cached per prefab hash.
        internal static bool Refuses(GameObject piece)
        {
            return Refuses(piece, out _);
        }

        internal static bool Refuses(GameObject piece, out string why)
        {
            why = null;
            if (piece == null || s_vanilla == null)
            {
                return false;
            }
            // The saved prefab id finds a cached verdict without resolving the name.
            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // The ZDO's prefab id shares the key space of the name hash below, so a verdict cached
            // under either is found by both.
            if (zdo != null && s_refusals.TryGetValue(zdo.GetPrefab(), out why))
            {
                // Only a statistic for ZoneTracker; it does not change the verdict.
                ZoneTracker.AllocsAvoidedNames += 2;
                return why != null;
            }
            string name = Utils.GetPrefabName(piece);
            int hash = StringExtensionMethods.GetStableHashCode(name);
            if (s_refusals.TryGetValue(hash, out why))
            {
                return why != null;
            }
            // Only uncached judgements are timed, in Stopwatch ticks; the finally adds the time
            // even when the judgement throws.
            long started = Stopwatch.GetTimestamp();
            try { return RefusesUncached(piece, name, hash, out why); }
            finally { ZoneTracker.ModdedGateTicks += Stopwatch.GetTimestamp() - started; }
        }

        private static bool RefusesUncached(GameObject piece, string name, int hash, out string why)
        {
            why = null;
            // Checked before the vanilla set, so a game prefab with a creature component is
            // refused too; the true argument includes inactive children.
            if (piece.GetComponentInChildren<Character>(true) != null
                || piece.GetComponentInChildren<BaseAI>(true) != null
                || piece.GetComponentInChildren<MovementDamage>(true) != null)
            {
                why = "a creature (Character / BaseAI / MovementDamage), not a static mesh";
                s_refusals[hash] = why;
                EasyBakeLog.Debug("[EBM] skipped " + name + ": " + why);
                return true;
            }
            if (s_vanilla.Contains(hash))
            {
                s_refusals[hash] = null;
                return false;
            }
            // The registered prefab is judged when the scene has one, else the piece itself.
            GameObject judged = ZNetScene.instance != null ? SafePrefab.Get(hash) : null;
            if (judged == null)
            {
                judged = piece;
            }
            string mode = Mode;
            // Precedence is allowlist, then Bake, then Skip, then the material checks, so a name
            // on the allowlist bakes even in Skip mode.
            if (Allowed(name))
            {
                why = null;
            }
            else if (mode == Bake)
            {
                why = null;
            }
            else if (mode == Skip)
            {
                why = "a modded prefab ([Batching] ModdedPrefabs = Skip)";
            }
            else
            {
                why = WhyUnsafe(judged);
            }
            // Cached whatever the outcome, so WhyUnsafe runs at most once per prefab until a new
            // swap shader drops its refusal.
            s_refusals[hash] = why;
            if (EasyBakeLog.DebugOn())
            {
                if (why != null) EasyBakeLog.Debug("[EBM] skipped " + name + " (" + SourceOf(judged) + "): " + why);
                else EasyBakeLog.Debug("[EBM] modded prefab " + name + " (" + SourceOf(judged) + ") passes the bake checks");
            }
            return why != null;
        }

        // The settings that decide a verdict, for callers that cache results.
        internal static int SettingsKey()
        {
            // Mode is normalized first, so "skip" and "Skip" give the same key; the multiply and
            // add wrap on overflow in C#'s default unchecked context.
            return StringExtensionMethods.GetStableHashCode(Mode) * 31
                + StringExtensionMethods.GetStableHashCode(BelriNiaPlugin.BatchingModdedPrefabAllowlist?.Value ?? "");
        }

        private static bool Allowed(string name)
        {
            string list = BelriNiaPlugin.BatchingModdedPrefabAllowlist?.Value ?? "";
            if (s_allow == null || s_allowFrom != list)
            {
                s_allowFrom = list;
                // Split on comma, semicolon or space with empties dropped, so "a, B;c" gives a, B
                // and c; matching is case-insensitive and on the whole name.
                s_allow = new HashSet<string>(list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            }
            return s_allow.Contains(name);
        }

        // Shaders a runtime swap may replace on the game's own pieces.
        private static readonly string[] SwapSources = new[] { "Custom/Piece", "Standard" };
        /// <summary>
        /// Registrations from RegisterSwap, at most one per owner.
        /// </summary>
        private static readonly List<SwapSource> s_swapSources = new List<SwapSource>(2);

        private sealed class SwapSource
        {
            public string Owner;
            public string ShaderName;
            public Func<bool> Active;
            public Func<Shader> Ensure;
        }
        /// <summary>
        /// Material to the game shader it carried before a swap; filled by AfterSwap, read by
        /// WhyUnsafe.
        /// </summary>
        private static readonly Dictionary<Material, Shader> s_swappedFrom = new Dictionary<Material, Shader>();
        /// <summary>
        /// Swap shader to the keywords allowed on it: the union of the game keywords of every game
        /// shader it was seen or registered to replace.
        /// </summary>
        private static readonly Dictionary<Shader, HashSet<string>> s_swapShaders = new Dictionary<Shader, HashSet<string>>();
        private static readonly List<MeshRenderer> s_swapRends = new List<MeshRenderer>();
        /// <summary>
        /// s_snapMats and s_snapShaders are parallel: entry i of each is one material and the
        /// shader it had when BeforeSwap ran.
        /// </summary>
        private static readonly List<Material> s_snapMats = new List<Material>();

        private static readonly List<Shader> s_snapShaders = new List<Shader>();

        // Null when every renderer looks like the game's own: no property block, no empty slot, a shader
        // the game's pieces use (or a known swap of one), no keyword the game never sets on it, and no
        // array, 3D or cubemap-array texture.
        private static string WhyUnsafe(GameObject prefab)
        {
            // Builds the index here if it does not exist yet.
            IndexVanillaShaders();
            // Only MeshRenderers are inspected, inactive ones included; the first failing check
            // returns its reason, so later renderers are not examined.
            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }
                if (renderer.HasPropertyBlock())
                {
                    return "'" + renderer.name + "' carries per-object material values (a property block)";
                }
                renderer.GetSharedMaterials(s_slots);
                foreach (Material material in s_slots)
                {
                    if (material == null)
                    {
                        return "'" + renderer.name + "' has an empty material slot";
                    }
                    Shader shader = material.shader;
                    if (shader == null)
                    {
                        return "material '" + material.name + "' has no shader";
                    }
                    // A swapped material is judged by the keywords of the game shader it replaced.
                    HashSet<string> vanillaKeywords;
                    // The swap lookup comes first: a swapped material now draws with the swap
                    // shader but is held to the keywords of the game shader it replaced.
                    if (s_swappedFrom.TryGetValue(material, out Shader original))
                    {
                        vanillaKeywords = s_vanillaKeywords[original];
                    }
                    else if (s_vanillaShaders.Contains(shader))
                    {
                        vanillaKeywords = s_vanillaKeywords[shader];
                    }
                    else if (!s_swapShaders.TryGetValue(shader, out vanillaKeywords))
                    {
                        // A shader a mod registered but that was not learned yet is asked for once more here.
                        if (!IsRegisteredSwapName(shader.name) || !LearnSwapsUpFront("first judgement", shader) || !s_swapShaders.TryGetValue(shader, out vanillaKeywords))
                        {
                            // Reached when the shader is neither the game's, nor a known swap, nor
                            // learnable on the spot; the three calls short-circuit, so learning
                            // runs only for a registered name.
                            return "material '" + material.name + "' draws with shader '" + shader.name + "', not one the game's own pieces use";
                        }
                    }
                    // Every keyword on the material must be in the allowed set; an empty allowed
                    // set refuses any material that sets a keyword.
                    foreach (string keyword in material.shaderKeywords)
                    {
                        if (!vanillaKeywords.Contains(keyword))
                        {
                            return "material '" + material.name + "' sets keyword " + keyword + ", which the game never sets on '" + shader.name + "'";
                        }
                    }
                    // Every texture property is checked, bound or not; a null texture fails the
                    // type tests and passes.
                    material.GetTexturePropertyNameIDs(s_texIds);
                    foreach (int id in s_texIds)
                    {
                        Texture tex = material.GetTexture(id);
                        if (tex is Texture2DArray || tex is Texture3D || tex is CubemapArray)
                        {
                            return "material '" + material.name + "' uses a " + tex.GetType().Name + " ('" + tex.name + "')";
                        }
                    }
                }
            }
            return null;
        }

        // Snapshots the prefab's materials and shaders before a shader swap runs on it.
        internal static void BeforeSwap(GameObject prefab)
        {
            s_snapMats.Clear();
            s_snapShaders.Clear();
            if (prefab == null)
            {
                return;
            }
            // Judging first caches the verdict from the materials as they are before the swap.
            Refuses(prefab);
            // Fills the scratch list in place; it is cleared at the end so no renderer references
            // are held between calls.
            prefab.GetComponentsInChildren(true, s_swapRends);
            foreach (MeshRenderer renderer in s_swapRends)
            {
                if (renderer == null)
                {
                    continue;
                }
                renderer.GetSharedMaterials(s_slots);
                foreach (Material material in s_slots)
                {
                    if (material != null && material.shader != null)
                    {
                        s_snapMats.Add(material);
                        s_snapShaders.Add(material.shader);
                    }
                }
            }
            s_swapRends.Clear();
        }

        // Records which game shader each snapshotted material had before the swap replaced it.
        internal static void AfterSwap(GameObject prefab)
        {
            bool learned = false;
            try
            {
                // Nothing to record when BeforeSwap saw no materials; the finally still runs.
                if (s_snapMats.Count == 0)
                {
                    return;
                }
                IndexVanillaShaders();
                for (int i = 0; i < s_snapMats.Count; i++)
                {
                    Material material = s_snapMats[i];
                    Shader before = s_snapShaders[i];
                    Shader now = material != null ? material.shader : null;
                    // Skipped: a material destroyed or left without a shader, one the swap did not
                    // change, one already recorded, or one whose earlier shader was not the
                    // game's.
                    if (now == null || now == before || s_swappedFrom.ContainsKey(material) || !s_vanillaShaders.Contains(before))
                    {
                        continue;
                    }
                    // Only the first swap of a material is recorded, so it keeps pointing at the
                    // game shader.
                    s_swappedFrom[material] = before;
                    if (!s_swapShaders.TryGetValue(now, out HashSet<string> keywords))
                    {
                        s_swapShaders[now] = keywords = new HashSet<string>(StringComparer.Ordinal);
                        learned = true;
                        EasyBakeLog.Info("[EBM] modded-prefab check: shader '" + now.name + "' is a snow swap of the game's '" + before.name + "' (first seen on " + (prefab != null ? prefab.name : "?") + "); materials on it are judged as the game shader they replaced");
                    }
                    // Keywords add to any already on the swap shader, so one swap shader replacing
                    // two game shaders is allowed the union of both.
                    foreach (string keyword in s_vanillaKeywords[before])
                    {
                        keywords.Add(keyword);
                    }
                }
            }
            catch (Exception exception)
            {
                EasyBakeLog.Debug("[EBM] swap record failed: " + exception.Message);
            }
            finally
            {
                // Cleared even on exceptions so a stale snapshot cannot pair with the next
                // prefab's swap.
                s_snapMats.Clear();
                s_snapShaders.Clear();
            }
            if (learned)
            {
                // Outside the try, so a failure part-way through recording still drops refusals
                // for shaders learned before it.
                DropRefusalsForNewSwap();
            }
        }

        // Collects the shaders, and the keywords set on each, of every renderer in the game's own prefabs.
        private static void IndexVanillaShaders()
        {
            // Built once; later calls return at once.
            if (s_vanillaShaders != null)
            {
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            s_vanillaShaders = new HashSet<Shader>();
            s_vanillaKeywords = new Dictionary<Shader, HashSet<string>>();
            // An absent prefab list yields an empty index, which then stays as the built index.
            foreach (GameObject prefab in s_vanillaPrefabs ?? new List<GameObject>())
            {
                if (prefab == null)
                {
                    continue;
                }
                // All Renderer types count here, not only MeshRenderers, so shaders on skinned
                // meshes are part of the game set too.
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    renderer.GetSharedMaterials(s_slots);
                    foreach (Material material in s_slots)
                    {
                        if (material == null || material.shader == null)
                        {
                            continue;
                        }
                        s_vanillaShaders.Add(material.shader);
                        // Keywords are merged across every material that uses the shader, with
                        // ordinal comparison.
                        if (!s_vanillaKeywords.TryGetValue(material.shader, out HashSet<string> keywords))
                        {
                            s_vanillaKeywords[material.shader] = keywords = new HashSet<string>(StringComparer.Ordinal);
                        }
                        foreach (string keyword in material.shaderKeywords)
                        {
                            keywords.Add(keyword);
                        }
                    }
                }
            }
            EasyBakeLog.Debug(string.Format("[EBM] indexed {0} shader(s) the game's own prefabs use, in {1} ms", s_vanillaShaders.Count, watch.ElapsedMilliseconds));
        }

        // The provider's callback: which source bundle declared a prefab name. Null until registered.
        private static Func<string, string> s_sourceBundleOf;

        internal static void RegisterSourceLookup(Func<string, string> sourceBundleOf)
        {
            // Passing null withdraws the lookup; a new registration replaces any earlier one.
            s_sourceBundleOf = sourceBundleOf;
            EasyBakeLog.Debug(sourceBundleOf != null
                ? "[EBM] prefab source lookup registered (bundle names for modded prefabs)"
                : "[EBM] prefab source lookup withdrawn");
        }

        internal static bool HasSourceLookup => s_sourceBundleOf != null;

        // The bundle that declared a prefab name; null when none did, and a lookup that throws is
        // dropped for the session.
        internal static string FapBundleOf(string prefabName)
        {
            Func<string, string> lookup = s_sourceBundleOf;
            if (lookup == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }
            try
            {
                string bundle = lookup(prefabName);
                // An empty answer counts as no bundle, the same as null.
                return string.IsNullOrEmpty(bundle) ? null : bundle;
            }
            catch (Exception e)
            {
                EasyBakeLog.Debug("[EBM] the registered prefab source lookup threw (" + e.Message + "): it is dropped for the session");
                // Stays cleared until RegisterSourceLookup is called again.
                s_sourceBundleOf = null;
                return null;
            }
        }

        // A source for the skip line: the provider's bundle name when one is registered, else the first
        // assembly among the prefab's components that is neither Unity's nor the game's.
        private static string SourceOf(GameObject prefab)
        {
            Func<string, string> lookup = s_sourceBundleOf;
            if (lookup != null)
            {
                try
                {
                    string bundle = lookup(prefab.name);
                    if (!string.IsNullOrEmpty(bundle))
                    {
                        return "bundle " + bundle;
                    }
                }
                catch (Exception e)
                {
                    EasyBakeLog.Debug("[EBM] the registered prefab source lookup threw (" + e.Message + "): it is dropped for the session");
                    s_sourceBundleOf = null;
                }
            }
            // Falls back to the assembly of the first component, in GetComponentsInChildren order
            // with inactive ones included, whose assembly name is outside UnityEngine*,
            // assembly_valheim and Unity.TextMeshPro.
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    continue;
                }
                string ns = c.GetType().Assembly.GetName().Name;
                if (!ns.StartsWith("UnityEngine", StringComparison.Ordinal)
                    && ns != "assembly_valheim"
                    && ns != "Unity.TextMeshPro")
                {
                    return ns;
                }
            }
            // Reached when every component comes from those excluded assemblies.
            return "a mod";
        }
    }
}
