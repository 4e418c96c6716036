using System.Collections;
using System.Collections.Generic;
using System.Text;
using BelriNia.EasyBake;
using UnityEngine;

namespace BelriNia.Patches
{
    // A stand-in's colliders: copies of the prefab's solid colliders (box, sphere, capsule, mesh) at the same
    // local poses. The prefab's collider list is read once per scene.
    internal static class StandInColliders
    {
        private static readonly Dictionary<int, List<Collider>> s_byPrefab = new Dictionary<int, List<Collider>>();

        internal static void Clear() => s_byPrefab.Clear();

        internal static void Build(GameObject prefab, GameObject standIn)
        {
            if (prefab == null || standIn == null) return;
            int key = prefab.GetInstanceID();
            if (!s_byPrefab.TryGetValue(key, out List<Collider> list))
            {
                list = new List<Collider>();
                foreach (Collider c in prefab.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled && !c.isTrigger) list.Add(c);
                s_byPrefab[key] = list;
            }
            Transform root = prefab.transform;
            foreach (Collider c in list)
            {
                if (c == null) continue;
                var child = new GameObject(c.name);
                child.layer = c.gameObject.layer;
                child.transform.SetParent(standIn.transform, false);
                child.transform.localPosition = root.InverseTransformPoint(c.transform.position);
                child.transform.localRotation = Quaternion.Inverse(root.rotation) * c.transform.rotation;
                child.transform.localScale = c.transform.lossyScale;
                switch (c)
                {
                    case BoxCollider b: { BoxCollider n = child.AddComponent<BoxCollider>(); n.center = b.center; n.size = b.size; break; }
                    case SphereCollider s: { SphereCollider n = child.AddComponent<SphereCollider>(); n.center = s.center; n.radius = s.radius; break; }
                    case CapsuleCollider k: { CapsuleCollider n = child.AddComponent<CapsuleCollider>(); n.center = k.center; n.radius = k.radius; n.height = k.height; n.direction = k.direction; break; }
                    case MeshCollider m: { MeshCollider n = child.AddComponent<MeshCollider>(); n.sharedMesh = m.sharedMesh; n.convex = m.convex; break; }
                }
            }
        }
    }

    // A stand-in answers hits as its prefab would (the prefab's own DestructibleType) and routes them to the
    // piece's owner (StandInDamage).
    internal static class StandInDamageBinding
    {
        private static readonly Dictionary<int, DestructibleType> s_types = new Dictionary<int, DestructibleType>();

        internal static void ClearDestructibleTypeCache() => s_types.Clear();

        internal static void Bind(GameObject standIn, GameObject prefab, ZDO zdo)
        {
            StandInDamage d = standIn.AddComponent<StandInDamage>();
            d.PieceId = zdo.m_uid;
            d.StandsInFor = TypeOf(prefab, zdo.GetPrefab());
        }

        private static DestructibleType TypeOf(GameObject prefab, int hash)
        {
            if (s_types.TryGetValue(hash, out DestructibleType t)) return t;
            t = DestructibleType.Default;
            if (prefab != null)
                foreach (MonoBehaviour b in prefab.GetComponents<MonoBehaviour>())
                    if (b is IDestructible d) { t = d.GetDestructibleType(); break; }
            s_types[hash] = t;
            return t;
        }
    }

    // Once per scene, a frame after the prefabs are registered: how the scene's building pieces fare with the
    // bake (baked and skipped, baked and kept, or left alone, by reason), at debug level.
    internal static class EbmPieceTypeAudit
    {
        internal static void Begin(ZNetScene scene)
        {
            if (scene != null && EasyBakeLog.DebugOn()) scene.StartCoroutine(Audit(scene));
        }

        private static IEnumerator Audit(ZNetScene scene)
        {
            // SkipEligibility is cleared after Begin, in the same scene awake; judge a frame later.
            yield return null;
            int pieces = 0, skip = 0, keep = 0;
            var why = new Dictionary<string, int>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Piece>() == null) continue;
                pieces++;
                SkipEligibility.PrefabInfo info = SkipEligibility.Get(prefab.name.GetStableHashCode());
                if (info.SkipOk) { skip++; continue; }
                if (info.Bakeable) keep++;
                string r = (info.Bakeable ? "baked, kept: " : "not baked: ") + info.Why;
                why.TryGetValue(r, out int n);
                why[r] = n + 1;
            }
            var sb = new StringBuilder($"[PieceTypes] {pieces} piece prefab(s): {skip} baked and skippable, {keep} baked but always created, {pieces - skip - keep} left to the game;");
            foreach (var kv in why) sb.Append(' ').Append(kv.Key).Append(" x").Append(kv.Value).Append(';');
            EasyBakeLog.Debug(sb.ToString());
        }
    }
}
