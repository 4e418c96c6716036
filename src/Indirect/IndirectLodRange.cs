using UnityEngine;

namespace BelriNia.EasyBake.Indirect
{
    // One LOD level as the indirect batches take it: the screen heights it is drawn between, measured
    // on a sphere of WorldSize at ReferencePointWorld. StartHeight +infinity with EndHeight 0 is always drawn.
    internal struct IndirectLodRange
    {
        public Vector3 ReferencePointWorld;
        public float WorldSize;
        public float StartHeight;
        public float EndHeight;
        // The group's last level: it is not culled by its end height's fade.
        public bool Last;
    }
}
