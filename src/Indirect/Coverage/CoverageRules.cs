using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
    /// <summary>
    /// Decides which prefabs the indirect coverage may take over, and which
    /// of their parts are driven by the game at runtime and must stay
    /// vanilla.
    /// </summary>
    internal static class CoverageRules
    {
        /// <summary>Groups refused because they were parked or, for a fish,
        /// not LOD-visible.</summary>
        internal static int ParkedRefused;

        /// <summary>What kind of object a prefab is. None is never taken.</summary>
        internal enum Kind
        {
            None,
            Pickable,
            Tree,
            Destructible,
            MineRock5,
            MineRock,
            Piece,
            Item,
            /// <summary>A location prop: a ZNetView and nothing that moves.
            /// Only when the Location props switch is ON - off, they never
            /// reach this rule.</summary>
            LocationProp
        }

        /// <summary>One judged prefab: its kind, why it is refused (null
        /// when it is a candidate), and the part paths the game drives at
        /// runtime, which must never be switched.</summary>
        internal sealed class Verdict
        {
            public Kind Kind;
            /// <summary>null = a candidate this rule can handle.</summary>
            public string Refusal;
            public HashSet<string> ExcludedPaths;
            public string Name;
        }

        /// <summary>
        /// Resolved by name with throwOnError false. It is null when the animation module is
        /// absent, and then every Animator check is skipped rather than failing.
        /// </summary>
        private static readonly System.Type s_animator =
            System.Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule", false);

        /// <summary>
        /// Keyed by prefab hash. Refusals are cached too, so a refused prefab is never judged again
        /// until Clear.
        /// </summary>
        private static readonly Dictionary<int, Verdict> s_byPrefab = new Dictionary<int, Verdict>();

        /// <summary>Why a LOCATION PROP stays vanilla, or null. A prop that
        /// is terrain, moves, switches itself, is interactive or spawns
        /// something would fall out of step with a copy made once.</summary>
        internal static string WhyNotStaticProp(GameObject go)
        {
            if (go.GetComponentInChildren<Heightmap>(true) != null ||
                go.GetComponentInChildren<TerrainComp>(true) != null ||
                go.GetComponentInChildren<TerrainModifier>(true) != null ||
                go.GetComponentInChildren<LocationProxy>(true) != null ||
                go.GetComponentInChildren<Location>(true) != null)
            {
                return "terrain or a location root";
            }
            if (go.GetComponentInChildren<Character>(true) != null ||
                go.GetComponentInChildren<BaseAI>(true) != null)
            {
                return "a creature";
            }
            if (s_animator != null && go.GetComponentInChildren(s_animator, true) != null)
            {
                return "animated (Animator)";
            }
            if (go.GetComponentInChildren<Light>(true) != null ||
                go.GetComponentInChildren<LightFlicker>(true) != null ||
                go.GetComponentInChildren<Fireplace>(true) != null)
            {
                return "has a light or fire that switches its own parts";
            }
            if (go.GetComponentInChildren<Door>(true) != null ||
                go.GetComponentInChildren<Container>(true) != null ||
                go.GetComponentInChildren<TeleportWorld>(true) != null ||
                go.GetComponentInChildren<Ship>(true) != null ||
                go.GetComponentInChildren<Vagon>(true) != null ||
                go.GetComponentInChildren<ItemStand>(true) != null)
            {
                return "interactive (door / container / portal / ship / cart / stand)";
            }
            if (go.GetComponentInChildren<SpawnArea>(true) != null ||
                go.GetComponentInChildren<CreatureSpawner>(true) != null)
            {
                return "a spawner";
            }
            // Any non-kinematic Rigidbody anywhere in the subtree
            Rigidbody[] rbs = go.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] != null && !rbs[i].isKinematic)
                    return "moves under physics";
            }
            return null;
        }

        /// <summary>Whether location props may be covered (config switch).</summary>
        internal static bool LocationPropsOn =>
            BelriNiaPlugin.IndirectCoverageLocationProps != null &&
            BelriNiaPlugin.IndirectCoverageLocationProps.Value;

        /// <summary>Invalidated with the other per-world caches.</summary>
        internal static void Clear()
        {
            s_byPrefab.Clear();
        }

        /// <summary>Everything judged: the dump lists the HASH so two
        /// prefabs that happen to share a name stay two lines.</summary>
        internal static IEnumerable<KeyValuePair<int, Verdict>> All => s_byPrefab;

        /// <summary>The rule for one candidate, cached by prefab hash.
        /// "live" is only a fallback for an unregistered prefab.</summary>
        internal static Verdict For(int prefabHash, GameObject live)
        {
            // A cached verdict wins, so "live" only matters the first time a hash is asked for.
            if (s_byPrefab.TryGetValue(prefabHash, out Verdict v))
                return v;
            GameObject prefab = SafePrefab.Get(prefabHash);
            // When both are null, Judge refuses with "prefab not found".
            v = Judge(prefab != null ? prefab : live);
            // An unregistered prefab is named by its hash in digits, for example "-1234567".
            v.Name = prefab != null ? prefab.name : prefabHash.ToString();
            s_byPrefab[prefabHash] = v;
            if (v.Refusal != null)
                EasyBakeLog.Debug("[Coverage] " + v.Name + " stays vanilla: " + v.Refusal);
            return v;
        }

        /// <summary>The category of an object; None for anything not on
        /// the list (and for felled logs).</summary>
        internal static Kind KindOf(GameObject go)
        {
            if (go == null) return Kind.None;
            // Order matters: the first matching component decides the kind. TreeLog is tested
            // first so a felled log stays None whatever else it carries.
            if (go.GetComponent<TreeLog>() != null) return Kind.None;      // felled trunks keep moving
            if (go.GetComponent<ItemDrop>() != null) return Kind.Item;    // worn, lifted, dropped
            if (go.GetComponent<Pickable>() != null) return Kind.Pickable;
            if (go.GetComponent<TreeBase>() != null) return Kind.Tree;
            if (go.GetComponent<MineRock5>() != null) return Kind.MineRock5;
            if (go.GetComponent<MineRock>() != null) return Kind.MineRock;
            if (go.GetComponent<Piece>() != null) return Kind.Piece;
            if (go.GetComponent<Destructible>() != null) return Kind.Destructible;
            // Read at judging time. A cached verdict keeps the kind it got until Clear, even if
            // the switch changes.
            if (LocationPropsOn && go.GetComponent<ZNetView>() != null) return Kind.LocationProp;
            return Kind.None;
        }

        internal static Verdict Judge(GameObject go)
        {
            // KindOf accepts null, so the kind is set before the null check.
            var v = new Verdict { Kind = KindOf(go), ExcludedPaths = new HashSet<string>() };
            if (go == null) { v.Refusal = "prefab not found"; return v; }
            if (v.Kind == Kind.None)
            {
                // Only the category list above is taken
                v.Refusal = "not a pickable, tree, destructible, rock, piece or dropped item (or a felled log)";
                return v;
            }
            // Only the root's own Rigidbody is checked here. Location props have their whole
            // subtree checked by WhyNotStaticProp.
            var rb = go.GetComponent<Rigidbody>();
            // Items carry a physics body by nature, so they are exempt here and refused below when
            // they lack one.
            if (v.Kind != Kind.Item && rb != null && !rb.isKinematic)
            { v.Refusal = "moves under physics (non-kinematic Rigidbody)"; return v; }
            if (v.Kind == Kind.Item && rb == null)
            { v.Refusal = "a dropped item without a Rigidbody"; return v; }

            // A location prop passes only when nothing that moves, switches
            // itself, is interactive or spawns is anywhere under it
            if (v.Kind == Kind.LocationProp)
            {
                string why = WhyNotStaticProp(go);
                if (why != null) { v.Refusal = "location prop kept vanilla: " + why; return v; }
            }

            // Exclusions must exist before counting, so runtime-driven parts never make a prefab
            // look static.
            MarkRuntimeDriven(v, go.transform);
            int static_ = 0;
            MeshRenderer[] meshes = go.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshRenderer r = meshes[i];
                // Enabled renderers count, and those our coverage hid; one
                // the game switched off is a gameplay state
                if (!r.enabled && !CoveredObject.HiddenByCoverage(r))
                    continue;
                if (v.ExcludedPaths.Contains(PathOf(go.transform, r.transform)))
                    continue;
                if (IsLowTwin(r))
                    continue;
                static_++;
            }
            // A MineRock5 may have none here and is let through
            if (static_ == 0 && v.Kind != Kind.MineRock5)
                v.Refusal = "no static MeshRenderer";
            return v;
        }

        /// <summary>
        /// Everything under a root that the game drives at runtime: own
        /// material instances, fades, animators, wear and snow swaps,
        /// fragments, portal and ward models and shield objects. Their
        /// paths are excluded.
        /// </summary>
        private static void MarkRuntimeDriven(Verdict v, Transform root)
        {
            // Their own material instance by contract
            foreach (var mv in root.GetComponentsInChildren<MaterialVariation>(true))
                v.ExcludedPaths.Add(PathOf(root, mv.transform));

            // A fader with no renderers named covers its whole subtree
            foreach (var f in root.GetComponentsInChildren<MaterialFader>(true))
            {
                // A null or empty renderer list means the fader drives every MeshRenderer under
                // it, itself included.
                if (f.m_renderers == null || f.m_renderers.Count == 0)
                    MarkSubtree(v, root, f.transform);
                else
                    foreach (Renderer r in f.m_renderers)
                        if (r != null) v.ExcludedPaths.Add(PathOf(root, r.transform));
            }

            // Animated parts move, so a baked copy would fall out of step
            if (s_animator != null)
                foreach (var an in root.GetComponentsInChildren(s_animator, true))
                    MarkSubtree(v, root, an.transform);

            foreach (WearNTear wnt in root.GetComponentsInChildren<WearNTear>(true))
            {
                MarkRenderer(v, root, wnt.m_snow);
                MarkRenderer(v, root, wnt.m_snowWorn);
                MarkRenderer(v, root, wnt.m_snowBroken);
                if (wnt.m_fragmentRoots != null)
                    foreach (GameObject fr in wnt.m_fragmentRoots)
                        if (fr != null) MarkSubtree(v, root, fr.transform);
            }

            // Portal model switch
            foreach (TeleportWorld tw in root.GetComponentsInChildren<TeleportWorld>(true))
                MarkRenderer(v, root, tw.m_model);

            // Ward model switch
            foreach (PrivateArea pa in root.GetComponentsInChildren<PrivateArea>(true))
                MarkRenderer(v, root, pa.m_model);

            // Shield generator's enabled object
            foreach (ShieldGenerator sg in root.GetComponentsInChildren<ShieldGenerator>(true))
                if (sg.m_enabledObject != null)
                    MarkSubtree(v, root, sg.m_enabledObject.transform);
        }

        private static void MarkRenderer(Verdict v, Transform root, Renderer r)
        {
            if (r != null) MarkSubtree(v, root, r.transform);
        }

        /// <summary>
        /// GetComponentsInChildren includes "under" itself. Only MeshRenderers are recorded,
        /// matching what Judge counts.
        /// </summary>
        private static void MarkSubtree(Verdict v, Transform root, Transform under)
        {
            foreach (var r in under.GetComponentsInChildren<MeshRenderer>(true))
                v.ExcludedPaths.Add(PathOf(root, r.transform));
        }

        /// <summary>Vanilla's "_Combined Mesh [low]" twin beside a "[high]"
        /// one is switched on by the game later, so it is never counted.</summary>
        internal static bool IsLowTwin(MeshRenderer renderer)
        {
            // A plain substring match, so any suffix after the name still matches. True only when
            // a sibling under the same parent holds "[high]".
            if (!renderer.name.Contains("_Combined Mesh [low]")) return false;
            Transform container = renderer.transform.parent;
            if (container == null) return false;
            for (int i = 0; i < container.childCount; i++)
                if (container.GetChild(i).name.Contains("_Combined Mesh [high]"))
                    return true;
            return false;
        }

        /// <summary>Path from the ROOT's children: "foo/mesh_low". Root's
        /// own renderer is ".".</summary>
        internal static string PathOf(Transform root, Transform t)
        {
            // Example: root R, child A, grandchild B gives "A/B". If t is not under root, the walk
            // runs to the top-most parent.
            if (t == root) return ".";
            string path = t.name;
            for (Transform p = t.parent; p != null && p != root; p = p.parent)
                path = p.name + "/" + path;
            return path;
        }

        /// <summary>
        /// The exact screen-relative-height range the renderer is drawn at,
        /// per its LODGroup. Renderers no enabled group controls are drawn
        /// always - one always-on entry. Returns false when the group exists
        /// but does not draw the renderer at any level, or when the group
        /// is parked.
        /// </summary>
        internal static bool RangeFor(Renderer r, out IndirectLodRange range)
        {
            // StartHeight +infinity with EndHeight 0 is the always-drawn range, returned as-is
            // when no group applies.
            range = new IndirectLodRange
            {
                ReferencePointWorld = r.bounds.center,
                WorldSize = 0,
                StartHeight = float.PositiveInfinity,
                EndHeight = 0
            };
            // GetComponentInParent also finds a group on the renderer's own object.
            LODGroup lg = r.GetComponentInParent<LODGroup>();
            // No LODGroup above the renderer: ask NoLodCull for the one
            // that holds it
            if (lg == null) lg = NoLodCull.HolderFor(r);
            // A disabled group does not cull, so its renderers count as always drawn.
            if (lg == null || !lg.enabled) return true;   // always drawn
            LOD[] lods = lg.GetLODs();
            // Starts at +infinity so a renderer in LOD0 has no upper bound.
            float previous = float.PositiveInfinity;
            bool found = false;
            bool last = false;
            float start = 0, end = 0;
            for (int i = 0; i < lods.Length; i++)
            {
                bool here = false;
                Renderer[] rs = lods[i].renderers;
                if (rs != null)
                    for (int k = 0; k < rs.Length; k++)
                        if (rs[k] == r) { here = true; break; }
                if (here)
                {
                    // The range runs from the transition above the first level holding the
                    // renderer to the transition of the last one. Example: heights 0.6, 0.3, 0.1
                    // with the renderer in LOD1 and LOD2 gives start 0.6, end 0.1.
                    if (!found) start = previous;
                    found = true;
                    end = lods[i].screenRelativeTransitionHeight;
                    // True when the final level holds the renderer, so its end is the group's cull
                    // height.
                    last = i == lods.Length - 1;
                }
                previous = lods[i].screenRelativeTransitionHeight;
            }
            if (!found) return false;
            // A fish whose vanilla LOD flag says invisible is refused; so is
            // a group parked at the sentinel reference point without a fade
            // component that can tell its real one
            Transform ctf = lg.transform;
            Vector3 s = ctf.lossyScale;
            Fish fish = lg.GetComponentInParent<Fish>();
            if (fish != null)
            {
                // Fish are judged only by their own flag, never by the sentinel test below.
                if (!s_fishLodVisible(fish)) { ParkedRefused++; return false; }
            }
            else if (lg.localReferencePoint.x >= 99999f && lg.GetComponent<LodFadeInOut>() == null)
            {
                ParkedRefused++;
                return false;
            }
            range.ReferencePointWorld = ctf.TransformPoint(LocalReferencePoint(lg));
            // The size is scaled by the largest absolute axis scale. Example: size 4 at scale (1,
            // -2, 0.5) gives 8.
            range.WorldSize = lg.size * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            range.StartHeight = start;
            range.EndHeight = end;
            range.Last = last;
            return true;
        }

        /// <summary>Vanilla Fish's private LOD-visible flag.</summary>
        private static readonly AccessTools.FieldRef<Fish, bool> s_fishLodVisible =
            AccessTools.FieldRefAccess<Fish, bool>("m_lodVisible");

        /// <summary>
        /// Null when the field does not exist; every use checks for that.
        /// </summary>
        private static readonly FieldInfo f_fadeOriginal =
            typeof(LodFadeInOut).GetField(
                "m_originalLocalRef", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A group moved to the sentinel reference point is PARKED;
        /// its fade component still holds the real point it moves back.</summary>
        private static Vector3 LocalReferencePoint(LODGroup lg)
        {
            Vector3 p = lg.localReferencePoint;
            // Below the sentinel the group's own point is the real one.
            if (p.x < 99999f) return p;
            var fade = lg.GetComponent<LodFadeInOut>();
            if (fade != null && f_fadeOriginal != null)
            {
                try { return (Vector3)f_fadeOriginal.GetValue(fade); }
                catch { /* unreadable - falls back to zero below */ }
            }
            // Falls back to the group's local origin.
            return Vector3.zero;
        }
    }
}
