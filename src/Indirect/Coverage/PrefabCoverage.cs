using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
    /// <summary>
    /// The PREFAB - the object every copy descends from - has its qualifying
    /// renderers switched off, so every copy made afterwards is born without
    /// them. The parts switched off are remembered exactly, so only those
    /// are ever switched back on, never the ones the game turned off.
    /// Prefabs carrying EasyBakeSuppressedVisuals are left alone.
    /// </summary>
    internal static class PrefabCoverage
    {
        internal static int BornAdopted;
        internal static int BornRestored;
        internal static int ClonePartsRestored;

        /// <summary>
        /// Shared empty array meaning "judged, nothing switched off". A missing key means not
        /// judged yet.
        /// </summary>
        private static readonly string[] s_none = new string[0];

        /// <summary>prefab hash -> the paths of the parts switched off on
        /// that prefab (empty when none).</summary>
        private static readonly Dictionary<int, string[]> s_paths = new Dictionary<int, string[]>();

        /// <summary>Renderers WE switched off, so Restore never revives a
        /// piece the game turned off for other reasons.</summary>
        private static readonly HashSet<Renderer> s_off = new HashSet<Renderer>();

        /// <summary>Mesh instance + path of every part switched off, so
        /// clones and re-judged prefabs get exactly those parts back on.</summary>
        private static readonly HashSet<string> s_offKeys = new HashSet<string>();

        /// <summary>
        /// Mesh instance ID plus path, so a copy sharing the prefab's mesh at the same path
        /// matches. Instance IDs only hold within one session.
        /// </summary>
        private static string Key(Mesh mesh, string path) =>
            mesh.GetInstanceID().ToString() + "|" + path;

        /// <summary>
        /// Scratch collections shared by Judge and RestoreCloneParts. Neither runs inside the
        /// other's loop, so reuse is sound.
        /// </summary>
        private static readonly HashSet<string> s_dupPaths = new HashSet<string>();
        private static readonly HashSet<string> s_seenPaths = new HashSet<string>();
        private static readonly List<MeshRenderer> s_scratch = new List<MeshRenderer>(16);
        private static readonly List<Material> s_mats = new List<Material>(4);

        internal static bool IsOffOnPrefab(Renderer r) =>
            s_off.Count > 0 && r != null && s_off.Contains(r);

        /// <summary>Whether prefab mode is switched on in the config.</summary>
        internal static bool Wanted =>
            BelriNiaPlugin.IndirectCoverageDisablePrefabs != null &&
            BelriNiaPlugin.IndirectCoverageDisablePrefabs.Value;

        /// <summary>
        /// Stays true after the switch is turned off until RestoreAll runs, which is what Status
        /// reports as pending.
        /// </summary>
        internal static bool Engaged => s_off.Count > 0;

        internal static string Status()
        {
            if (!Wanted)
                return Engaged ? "prefab mode OFF but " + s_off.Count + " part(s) still off (restore pending)" : "prefab mode off";
            return "prefab mode ON: " + s_off.Count + " prefab part(s) off on " +
                CountPatched() + " prefab(s); copies adopted " + BornAdopted +
                ", switched back on " + BornRestored +
                ", clone parts restored " + ClonePartsRestored;
        }

        private static int CountPatched()
        {
            int n = 0;
            foreach (var kv in s_paths)
                if (kv.Value.Length > 0) n++;
            return n;
        }

        /// <summary>
        /// Judges every scene prefab not judged before. Safe to call again:
        /// prefabs are remembered per hash, so later calls only pick up
        /// newly registered ones.
        /// </summary>
        internal static void Apply()
        {
            if (!Wanted || !IndirectBatches.Active ||
                ZNetScene.instance == null) return;
            int before = s_off.Count;
            int fresh = 0;
            var list = ZNetScene.instance.m_prefabs;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                GameObject p = list[i];
                if (p == null) continue;
                // Must equal ZDO.GetPrefab() for the same prefab, because TakeBornOff looks up
                // s_paths with that value.
                int hash = p.name.GetStableHashCode();
                if (s_paths.ContainsKey(hash)) continue;
                try { Judge(hash, p); fresh++; }
                catch (Exception e)
                {
                    // Recorded as judged so a throwing prefab is not retried on every Apply.
                    s_paths[hash] = s_none;    // hostile prefab stays vanilla
                    EasyBakeLog.Debug("[Coverage] prefab mode skipped " + p.name + ": " + e.Message);
                }
            }
            if (s_off.Count != before || fresh > 0)
                EasyBakeLog.Info("[Coverage] prefab mode: " + (s_off.Count - before) +
                    " prefab part(s) switched off on " + fresh + " newly judged prefab(s) (total " +
                    s_off.Count + " on " + CountPatched() +
                    "); copies are born out of Unity's culling");
        }

        /// <summary>Every part we switched off goes back ON, and all
        /// judgments are forgotten.</summary>
        internal static void RestoreAll(string why)
        {
            if (s_off.Count == 0 && s_paths.Count == 0) return;
            int n = 0;
            // Only renderers we switched off, never ones the game disabled.
            foreach (Renderer r in s_off)
                if (r != null) { r.enabled = true; n++; }
            // Prefabs may still carry parts recorded off by mesh and path:
            // re-enable those too - never what the game hid
            List<GameObject> alive = ZNetScene.instance != null
                ? ZNetScene.instance.m_prefabs : null;
            if (alive != null)
                for (int i = 0; i < alive.Count; i++)
                    if (alive[i] != null)
                        try { RestoreCloneParts(alive[i]); } catch { }
            // Cleared only after RestoreCloneParts, which needs s_offKeys to find its parts.
            s_off.Clear();
            s_paths.Clear();
            s_offKeys.Clear();
            if (n > 0)
                EasyBakeLog.Info("[Coverage] prefab mode: " + n + " prefab part(s) switched back on (" + why + ")");
        }

        /// <summary>Switches off the qualifying renderers of one prefab and
        /// records their paths. Renderers sharing a path with another do not
        /// qualify: on a copy they could not be told apart.</summary>
        private static void Judge(int hash, GameObject prefab)
        {
            Transform root = prefab.transform;
            prefab.GetComponentsInChildren<MeshRenderer>(true, s_scratch);
            // Parts recorded off elsewhere that this prefab still carries
            // disabled go back on
            if (s_offKeys.Count > 0)
                for (int g = 0; g < s_scratch.Count; g++)
                {
                    MeshRenderer gr = s_scratch[g];
                    if (gr == null || gr.enabled || s_off.Contains(gr)) continue;
                    MeshFilter gf = gr.GetComponent<MeshFilter>();
                    if (gf != null && gf.sharedMesh != null &&
                        s_offKeys.Contains(Key(gf.sharedMesh, CoverageRules.PathOf(root, gr.transform))))
                    {
                        gr.enabled = true;
                        ClonePartsRestored++;
                    }
                }
            // Set first, so every early return below still leaves the prefab marked judged.
            s_paths[hash] = s_none;
            // Without a ZNetView there is no networked copy to cover
            if (prefab.GetComponent<ZNetView>() == null) return;
            CoverageRules.Verdict v = CoverageRules.For(hash, prefab);
            // Items and MineRock5 may be covered but are never switched off on the prefab.
            if (v.Refusal != null || v.Kind == CoverageRules.Kind.Item ||
                v.Kind == CoverageRules.Kind.MineRock5 || v.Kind == CoverageRules.Kind.None)
                return;
            // This prefab switches its own decoration by design
            if (prefab.GetComponent<EasyBakeSuppressedVisuals>() != null) return;
            // Two renderers on the same path: neither qualifies
            s_seenPaths.Clear();
            s_dupPaths.Clear();
            for (int i = 0; i < s_scratch.Count; i++)
            {
                if (s_scratch[i] == null) continue;
                string path = CoverageRules.PathOf(root, s_scratch[i].transform);
                if (!s_seenPaths.Add(path))
                    s_dupPaths.Add(path);
            }
            List<string> ok = null;
            for (int i = 0; i < s_scratch.Count; i++)
            {
                MeshRenderer r = s_scratch[i];
                // Parts already off for other reasons are left alone, so Restore never revives
                // them.
                if (r == null || !r.enabled || r.forceRenderingOff) continue;
                if (!ActiveUnder(root, r.transform)) continue;
                string path = CoverageRules.PathOf(root, r.transform);
                if (s_dupPaths.Contains(path)) continue;
                if (v.ExcludedPaths.Contains(path)) continue;
                if (CoverageRules.IsLowTwin(r)) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh m = mf != null ? mf.sharedMesh : null;
                if (m == null) continue;
                r.GetSharedMaterials(s_mats);
                // Every material slot must map to a submesh. No materials, or more materials than
                // submeshes, is skipped.
                if (s_mats.Count == 0 || s_mats.Count > m.subMeshCount) continue;
                bool accepted = true;
                for (int k = 0; accepted && k < s_mats.Count; k++)
                    accepted = s_mats[k] != null && IndirectBatches.Accepts(s_mats[k]);
                if (!accepted) continue;
                if (!CoverageRules.RangeFor(r, out _)) continue;   // declined / parked
                // Recorded in s_off, s_offKeys and s_paths together. RestoreAll and TakeBornOff
                // rely on all three.
                r.enabled = false;
                s_off.Add(r);
                s_offKeys.Add(Key(m, path));
                (ok ?? (ok = new List<string>(4))).Add(path);
            }
            // Prefabs with nothing switched off keep s_none.
            if (ok != null) s_paths[hash] = ok.ToArray();
        }

        private static bool ActiveUnder(Transform root, Transform t)
        {
            // The root's own activeSelf is not checked, only the objects between it and the part.
            for (Transform p = t; p != null && p != root; p = p.parent)
                if (!p.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// The renderers of a copy that were born off because WE switched
        /// them off on its prefab, found by recorded path. A prefab not
        /// judged yet is judged first, and the copy's recorded parts are
        /// switched back on.
        /// </summary>
        internal static bool TakeBornOff(ZNetView view, List<MeshRenderer> into)
        {
            into.Clear();
            if (s_off.Count == 0 || view == null) return false;
            GameObject go = view.gameObject;
            ZDO zdo = view.GetZDO();
            // Uses the ZDO's prefab hash when there is one, else the hash of the object's prefab
            // name.
            int hash = zdo != null ? zdo.GetPrefab() : Utils.GetPrefabName(go).GetStableHashCode();
            string[] paths;
            if (!s_paths.TryGetValue(hash, out paths))
            {
                GameObject prefab = SafePrefab.Get(hash);
                if (prefab != null)
                {
                    try { Judge(hash, prefab); } catch { s_paths[hash] = s_none; }
                }
                else s_paths[hash] = s_none;
                // This copy was made before its prefab was judged: put back
                // any of its parts recorded off
                RestoreCloneParts(go);
                return false;
            }
            if (paths.Length == 0) return false;
            Transform t = go.transform;
            for (int i = 0; i < paths.Length; i++)
            {
                // "." stands for the copy's root; any other path is resolved with Transform.Find.
                Transform child = paths[i] == "." ? t : t.Find(paths[i]);
                MeshRenderer r = child != null ? child.GetComponent<MeshRenderer>() : null;
                // Parts the game has switched on since birth are not handed over.
                if (r != null && !r.enabled)
                    into.Add(r);
            }
            return into.Count > 0;
        }

        /// <summary>Switches on every disabled renderer under the object
        /// whose mesh and path were recorded off by us. A part nothing ever
        /// switched off stays as it came.</summary>
        private static void RestoreCloneParts(GameObject go)
        {
            if (s_offKeys.Count == 0) return;   // nothing WE switched off
            Transform root = go.transform;
            go.GetComponentsInChildren<MeshRenderer>(true, s_scratch);
            for (int i = 0; i < s_scratch.Count; i++)
            {
                MeshRenderer r = s_scratch[i];
                if (r == null || r.enabled) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f != null && f.sharedMesh != null &&
                    s_offKeys.Contains(Key(f.sharedMesh, CoverageRules.PathOf(root, r.transform))))
                {
                    r.enabled = true;
                    ClonePartsRestored++;
                }
            }
        }

        /// <summary>Object died/left: put back only what we took.</summary>
        internal static void Restore(List<MeshRenderer> born)
        {
            for (int i = 0; i < born.Count; i++)
            {
                // Only parts still off are switched on and counted.
                if (born[i] != null && !born[i].enabled)
                {
                    born[i].enabled = true;
                    BornRestored++;
                }
            }
            // Emptied so the caller's list can be reused.
            born.Clear();
        }
    }
}
