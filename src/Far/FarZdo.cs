using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// How a ZDO-backed tree reads at the far range: its scale, and whether a card standing in for it
    /// may be tilted.
    /// </summary>
    internal static class FarZdo
    {
        // A card may take its tilt only for a near-uniform scale and a moderate pitch and roll.
        internal const float CardMaxAspect = 1.1f;  // widest / narrowest scale axis
        internal const float CardMaxTiltDeg = 30f;  // pitch and roll; yaw is harmless

        /// <summary>
        /// The scale a tree is drawn at: the prefab scale, unless the prefab syncs its initial scale,
        /// in which case the ZDO's scale vector, or else a differing scale scalar, is used.
        /// </summary>
        internal static Vector3 Scale(ZDO zdo, Vector3 prefabScale, bool syncInitialScale)
        {
            // Without initial-scale sync, the prefab scale always applies.
            if (!syncInitialScale)
                return prefabScale;
            Vector3 vec = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            // A zero vector counts as unset.
            if (vec != Vector3.zero)
                return vec;
            // Defaults to the prefab x, so an absent scalar compares equal and the prefab scale is
            // used.
            float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, prefabScale.x);
            if (!prefabScale.x.Equals(scalar))
                return new Vector3(scalar, scalar, scalar);
            return prefabScale;
        }

        internal static bool CardSafe(Vector3 scale, Quaternion rot)
        {
            // Magnitudes, so a mirrored axis counts by its size.
            float max = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            float min = Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // A zero axis fails. For example, (1, 1.2, 1) gives a ratio of 1.2, above 1.1, so it
            // fails.
            if (min <= 0f || max / min > CardMaxAspect)
                return false;
            Vector3 e = rot.eulerAngles;
            // DeltaAngle maps eulerAngles from 0-360 to -180-180, so 350° reads as 10°.
            return Mathf.Abs(Mathf.DeltaAngle(0f, e.x)) <= CardMaxTiltDeg
                && Mathf.Abs(Mathf.DeltaAngle(0f, e.z)) <= CardMaxTiltDeg;
        }
    }
}
