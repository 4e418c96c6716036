using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
    // IndirectStaticClusters: a dungeon or a location is covered as one cluster (a CoveredObject with Cluster set), so
    // its fixed parts draw through the indirect batches in big batches; a part that is networked, animated or moved by
    // physics stays Unity's (StaticPart).
    internal static class StaticClusters
    {
        private static readonly System.Type s_animator =
            System.Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule", false);
        private static float s_next;
        private static int s_clusters;

        private static bool On => BelriNiaPlugin.IndirectStaticClusters != null && BelriNiaPlugin.IndirectStaticClusters.Value;

        // Whether the part and everything from it up to the cluster root keeps still: no ZNetView below the root, no
        // Animator, no Rigidbody that physics moves.
        internal static bool StaticPart(Transform part, Transform root)
        {
            for (Transform t = part; t != null; t = t.parent)
            {
                if (t != root && t.GetComponent<ZNetView>() != null) return false;
                Rigidbody rb = t.GetComponent<Rigidbody>();
                if (rb != null && !rb.isKinematic) return false;
                if (s_animator != null && t.GetComponent(s_animator) != null) return false;
                if (t == root) break;
            }
            return true;
        }

        // Every 2 s, dungeons and locations loaded since get their cluster.
        internal static void Tick()
        {
            if (!On || !IndirectBatches.Active) return;
            float now = Time.unscaledTime;
            if (now < s_next) return;
            s_next = now + 2f;
            foreach (Location l in Object.FindObjectsByType<Location>(FindObjectsSortMode.None)) Cover(l.gameObject);
            foreach (DungeonGenerator d in Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None)) Cover(d.gameObject);
        }

        // A dungeon inside a location that is already a cluster is left to it.
        private static void Cover(GameObject go)
        {
            if (go == null || go.GetComponentInParent<CoveredObject>() != null) return;
            CoveredObject co = go.AddComponent<CoveredObject>();
            co.Cluster = true;
            co.Verdict = new CoverageRules.Verdict { Kind = CoverageRules.Kind.LocationProp, Name = go.name, ExcludedPaths = new HashSet<string>() };
            if (++s_clusters == 1) EasyBakeLog.Info("[StaticClusters] dungeon rooms and location parts now draw through EBM's indirect batches (first: " + go.name + ")");
        }
    }
}
