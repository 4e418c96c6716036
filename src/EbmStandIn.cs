using BelriNia.EasyBake;
using BelriNia.Patches;
using UnityEngine;

namespace BelriNia
{
    /// <summary>
    /// Stands in for a piece whose creation the bake skipped: the prefab's colliders at the piece's pose, so
    /// players, support and raycasts meet it, and a damage forwarder to the piece's owner.
    /// </summary>
    internal sealed class EbmStandIn : MonoBehaviour
    {
        public int PrefabHash;
        public ZDOID PieceId;

        internal static GameObject Make(ZDO zdo, GameObject prefab)
        {
            var go = new GameObject("EBM stand-in " + (prefab != null ? prefab.name : zdo.GetPrefab().ToString()));
            go.transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
            go.transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
            if (prefab != null) go.layer = prefab.layer;
            EbmStandIn si = go.AddComponent<EbmStandIn>();
            si.PrefabHash = zdo.GetPrefab();
            si.PieceId = zdo.m_uid;
            StandInColliders.Build(prefab, go);
            StandInDamageBinding.Bind(go, prefab, zdo);
            return go;
        }
    }
}
