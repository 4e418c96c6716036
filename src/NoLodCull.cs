/*
 * Gives FAP bundle props that lack a LODGroup a synthetic cull. RuleFor decides once per prefab,
 * cached by instance id, whether it qualifies and at what screen height, using medians measured
 * once from the game's own prefabs; Synthetic and Handles answer callers from that rule. OnCreated
 * builds a holder LODGroup for each spawned object whose rule is on and records it by ZNetView and
 * by renderer so HolderFor can find it. The ZNetView.OnDestroy postfix drops both records and
 * destroys the holder. Reset clears only the rules and per-prefab counters; holders stay until
 * their objects go.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx;

namespace BelriNia.EasyBake
{
    // FAP bundle props that carry no LODGroup of their own get one: each spawned object's mesh renderers are put under
    // a holder GameObject (beneath one DontDestroyOnLoad root) whose LODGroup culls them at the screen height the game's
    // own prefabs use (medians of their LODGroups: trees apart from everything else). Tall, still props that are drawn
    // far take the trees' LOD0 height and an EBM impostor past it. A holder goes when its object's ZNetView is destroyed.
    internal static class NoLodCull
    {
        /// <summary>
        /// TallM is the renderer-bounds height in metres from which a prop counts as tall.
        /// </summary>
        internal const string Log = "[NoLodCull]"; const float TallM = 4f; const bool VanillaPrefabsToo = false;
        /// <summary>
        /// Prefab instance id to its rule, including rules that are off, so each prefab is judged
        /// once.
        /// </summary>
        static readonly Dictionary<int, Rule> s_rules = new Dictionary<int, Rule>();

        // the game's measured LODGroup heights (medians)
        static bool s_medians; static float s_treeLod0 = -1f, s_treeLast = -1f, s_otherLast = -1f; static int s_treeN, s_otherN;
        /// <summary>
        /// Counts of prefabs whose rule is on, by kind; cleared by Reset and shown by Say.
        /// </summary>
        static int s_prefabsOn, s_onTrees, s_onBuildings, s_onImpostor;
        // The holders: one GameObject per object, under a DontDestroyOnLoad root, holding that object's renderers
        static readonly Dictionary<ZNetView, GameObject> s_holderOf = new Dictionary<ZNetView, GameObject>();
        /// <summary>
        /// Renderer to the holder LODGroup it was placed under, read by HolderFor.
        /// </summary>
        static readonly Dictionary<Renderer, LODGroup> s_byRenderer = new Dictionary<Renderer, LODGroup>();
        /// <summary>
        /// s_holders is the live count; made and gone count since the last Say.
        /// </summary>
        static int s_holders, s_holdersMade, s_holdersGone;
        static float s_sayAt; static Transform s_root;

        /// <summary>
        /// Every public entry point returns early when this is false.
        /// </summary>
        internal static bool Active { get { return !EbmApi.Inert; } }

        #region Our number: the game's own heights
        /// <summary>
        /// Runs once per session, and only after ZNetScene exists; s_medians is set before the
        /// loop, so a category with no samples stays -1 for good.
        /// </summary>
        static void Medians()
        {
            if (s_medians || ZNetScene.instance == null) return;
            s_medians = true;
            List<float> tree0 = new List<float>(), treeL = new List<float>(), other = new List<float>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null || ModdedPrefabGate.FapBundleOf(p.name) != null) continue; // only the game's own prefabs hold the game's values
                LODGroup g = p.GetComponentInChildren<LODGroup>(true);
                if (g == null) continue;
                LOD[] l = g.GetLODs();
                if (l == null || l.Length == 0) continue;
                // The last LOD's transition height is where the object is culled; values at or
                // near zero are skipped.
                float last = l[l.Length - 1].screenRelativeTransitionHeight;
                if (last <= 1e-5f) continue;
                // Trees feed their own lists; LOD0's end height is only taken from trees with more
                // than one LOD.
                if (p.GetComponent<TreeBase>() != null) { treeL.Add(last); if (l.Length > 1) tree0.Add(l[0].screenRelativeTransitionHeight); }
                else other.Add(last);
            }
            s_treeLod0 = Median(tree0); s_treeLast = Median(treeL); s_otherLast = Median(other);
            s_treeN = treeL.Count; s_otherN = other.Count;
            EasyBakeLog.Info(Log + " vanilla screen heights (median of the game's prefabs with a LODGroup): trees "
                + s_treeN + " (LOD0 ends " + F(s_treeLod0) + ", culled at " + F(s_treeLast) + "), others " + s_otherN
                + " (culled at " + F(s_otherLast) + "); prefabs without a LODGroup take these (1.2.520)");
        }
        /// <summary>
        /// Sorts in place and takes the upper middle for even counts: {0.01, 0.02, 0.03, 0.04}
        /// gives index 2, 0.03. Empty gives -1.
        /// </summary>
        static float Median(List<float> v) { if (v.Count == 0) return -1f; v.Sort(); return v[v.Count / 2]; }
        static string F(float f) { return f < 0f ? "none" : f.ToString("0.####"); }
        #endregion

        #region The rules and the holder
        /// <summary>
        /// Per-prefab verdict: On enables the cull, Height is the screen height, Size the largest
        /// bounds extent, Why the reason it is off.
        /// </summary>
        sealed class Rule { public bool On; public float Height, Size; public bool Tall, Moves, Building, Impostor; public string Why; }

        static Rule RuleFor(GameObject prefab)
        {
            if (prefab == null) return null;
            int id = prefab.GetInstanceID();
            Rule r;
            if (s_rules.TryGetValue(id, out r)) return r;
            r = new Rule();
            // This early return, like the one for a prefab with no mesh renderers, skips the
            // cache, so the prefab is judged again on its next query.
            if (!ModdedPrefabGate.HasSourceLookup) return r; // no record: nothing is known to answer with
            Medians();

            // The first exclusion that matches wins and is kept in Why; only a prefab passing all
            // four is measured.
            if (ModdedPrefabGate.FapBundleOf(prefab.name) == null)                          { r.Why = "not a FAP bundle prefab"; }
            else if (prefab.GetComponentInChildren<LODGroup>(true) != null)                 { r.Why = "has its own LODGroup"; }
            else if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null) { r.Why = "a character / item (root)"; }
            else if (Far.FarBuildingDraw.VaDistantReach.ContainsKey(prefab.name))           { r.Why = "FAP keeps it (RegisterFarSkip)"; }
            else
            {
                Bounds b = RendererBounds(prefab, out int n);
                if (n == 0) return r;
                // Size is the largest of the three bounds extents, as LODGroup.size expects.
                r.Size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                r.Tall = b.size.y >= TallM;
                r.Moves = prefab.GetComponentInChildren<Rigidbody>(true) != null;
                bool building = prefab.GetComponent<WearNTear>() != null;
                r.Building = building;
                // An impostor needs a tall, non-moving, non-building prop without particles that
                // the far-tree code already draws far.
                bool imp = r.Tall && !r.Moves && !building && prefab.GetComponentInChildren<ParticleSystem>(true) == null
                           && Far.FarBundleTrees.DrawsFar(prefab);
                // Impostors end at the trees' LOD0 height; trees and tall non-building props take
                // the trees' cull height; everything else takes the others'. A 6 m rock with no
                // WearNTear that is not drawn far gets the trees' cull height.
                r.Height = imp ? s_treeLod0 : (prefab.GetComponent<TreeBase>() != null || (r.Tall && !building) ? s_treeLast : s_otherLast);
                r.Impostor = imp;
                if (imp) Far.FarBundleTrees.SetNear(prefab, r.Size, r.Height); // so it isn't taken over twice
                // A -1 median, or zero size, leaves the rule off.
                if (r.Height <= 0f || r.Size <= 0f) { r.Why = "no vanilla number to copy"; }
                else
                {
                    r.On = true; s_prefabsOn++;
                    if (prefab.GetComponent<TreeBase>()  != null) s_onTrees++;
                    if (r.Building)                               s_onBuildings++;
                    if (r.Impostor)                               s_onImpostor++;
                    EasyBakeLog.Debug(Log + " '" + prefab.name + "': no LODGroup; culled at screen height " + F(r.Height)
                        + " (size " + r.Size.ToString("0.0") + " m" + (imp ? ", EBM impostor past it" : "") + ")");
                }
            }
            // Cached whether on or off.
            s_rules[id] = r;
            return r;
        }

        // The bounds of the prefab's mesh renderers, in the root's local space.
        static Bounds RendererBounds(GameObject root, out int count)
        {
            // Each renderer's eight local-bounds corners are carried into the root's space and
            // encapsulated.
            count = 0; Bounds b = new Bounds();
            Matrix4x4 inv = root.transform.worldToLocalMatrix;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // m maps the renderer's local space into the root's local space.
                Bounds lb = r.localBounds; Matrix4x4 m = inv * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight
                    // corners.
                    Vector3 p = m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    // The very first corner seeds the bounds so the origin is not pulled in.
                    if (count == 0 && i == 0) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p);
                }
                count++;
            }
            return b;
        }

        // A prefab with no LODGroup of its own, answered as if it had one: its single cull height and its size.
        internal static bool Synthetic(GameObject prefab, out float[] heights, out float size)
        {
            // Returns one height, the rule's single cull level, and the prefab's size.
            heights = null; size = 0f;
            if (!Active) return false;
            Rule r = RuleFor(prefab);
            if (r == null || !r.On) return false;
            heights = new float[] { r.Height }; size = r.Size; return true;
        }

        // Whether this prefab's cull is ours to answer.
        internal static bool Handles(GameObject prefab)
        {
            if (!Active) return false;
            Rule r = RuleFor(prefab);
            return r != null && r.On;
        }
        #endregion

        #region OnCreated: build the holder
        // A spawned object whose prefab has a rule gets a holder with one LODGroup over its mesh renderers.
        internal static void OnCreated(GameObject go)
        {
            if (go == null || !Active) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || s_holderOf.ContainsKey(nv)) return;
            // The prefab comes from the ZDO's prefab hash; a missing ZDO or prefab gives no rule
            // and no holder.
            ZDO zdo = nv.GetZDO();
            GameObject prefab = zdo != null ? SafePrefab.Get(zdo.GetPrefab()) : null;
            Rule r = RuleFor(prefab);
            if (r == null || !r.On || r.Moves) return; // a moving object is left alone
            List<Renderer> list = new List<Renderer>();
            foreach (Renderer rr in go.GetComponentsInChildren<Renderer>(true))
                if (rr is MeshRenderer || rr is SkinnedMeshRenderer) list.Add(rr);
            if (list.Count == 0) return;
            // The root is made lazily on first use and survives scene loads.
            if (s_root == null) { GameObject o = new GameObject("EBM_NoLodCull"); UnityEngine.Object.DontDestroyOnLoad(o); s_root = o.transform; }
            GameObject holder = new GameObject("EBM_NoLodCull_" + prefab.name); holder.transform.SetParent(s_root, false);
            // The holder takes the object's pose once and is parented under the root, not the
            // object.
            holder.transform.SetPositionAndRotation(go.transform.position, go.transform.rotation);
            LODGroup lg = holder.AddComponent<LODGroup>();
            // The largest absolute lossy scale: scale (1, 2, -1.5) gives 2, so a 3 m prefab gets
            // size 6.
            Vector3 ls = go.transform.lossyScale; float ns = Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            lg.SetLODs(new LOD[] { new LOD(r.Height, list.ToArray()) });
            lg.size = r.Size * ns; // the prefab's size at the object's scale
            Bounds bx = list[0].bounds; for (int i = 1; i < list.Count; i++) bx.Encapsulate(list[i].bounds);
            // The reference point is the centre of all the renderers' world bounds, in the
            // holder's local space.
            lg.localReferencePoint = holder.transform.InverseTransformPoint(bx.center);
            s_holderOf[nv] = holder;
            foreach (Renderer rr in list) s_byRenderer[rr] = lg;
            s_holders++; s_holdersMade++;
            Say();
        }

        // The holder's LODGroup a renderer was put under, if any.
        internal static LODGroup HolderFor(Renderer r) { LODGroup lg; return r != null && s_byRenderer.TryGetValue(r, out lg) && lg != null ? lg : null; }

        // The holder goes with its object.
        [HarmonyPatch(typeof(ZNetView), "OnDestroy")]
        static class ZNetView_OnDestroy_NoLodCull
        {
            /// <summary>
            /// Runs for every ZNetView destroyed; the empty-map check keeps the usual case cheap.
            /// </summary>
            static void Postfix(ZNetView __instance)
            {
                GameObject holder;
                if (__instance == null || s_holderOf.Count == 0 || !s_holderOf.TryGetValue(__instance, out holder)) return;
                s_holderOf.Remove(__instance);
                if (holder != null)
                {
                    // The renderer records are removed through the holder's own LODs, so every
                    // renderer it held is dropped.
                    LODGroup lg = holder.GetComponent<LODGroup>();
                    if (lg != null)
                        foreach (LOD lod in lg.GetLODs())
                            if (lod.renderers != null)
                                foreach (Renderer rr in lod.renderers)
                                    if (rr != null) s_byRenderer.Remove(rr);
                    UnityEngine.Object.Destroy(holder);
                }
                // Counted as gone even when the holder object was already destroyed.
                s_holders--; s_holdersGone++;
            }
        }
        #endregion

        #region Reset and the log
        /// <summary>
        /// Medians and live holders are kept; rules are rebuilt on the next query.
        /// </summary>
        internal static void Reset(string why)
        {
            s_rules.Clear(); s_prefabsOn = s_onTrees = s_onBuildings = s_onImpostor = 0;
            EasyBakeLog.Debug(Log + " rules reset: " + why);
        }
        /// <summary>
        /// Debug-only summary, at most once per 60 s; the first call just schedules the next one.
        /// </summary>
        static void Say()
        {
            if (!EasyBakeLog.DebugOn()) return;
            float now = Time.unscaledTime; if (now < s_sayAt) return;
            if (s_sayAt > 0f)
                EasyBakeLog.Debug(Log + " no-LOD prefabs culled by EBM: " + s_prefabsOn + " (compare FAP's \"N left to EBM\"; FAP bundle prefabs only); last 60 s: they take the vanilla cull ("
                    + s_onTrees + " trees, " + s_onBuildings + " building pieces, " + s_onImpostor + " with an EBM impostor); live holders "
                    + s_holders + " (" + s_holdersMade + " made, " + s_holdersGone + " gone with their objects)");
            // Made and gone restart with each window, so the figures cover the last 60 s.
            s_holdersMade = s_holdersGone = 0; s_sayAt = now + 60f;
        }
        #endregion
    }
}
