using System;
using UnityEngine;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// The wear state a piece shows, as the game's health visual picks it: 0 new, 1 worn, 2 broken.
    /// Part of the instancing key, so two looks of one prefab never share a group.
    /// </summary>
    internal readonly struct WearLook : IEquatable<WearLook>
    {
        public readonly byte Bits;

        public WearLook(byte bits) { Bits = bits; }

        public static readonly WearLook New = new WearLook(0);

        public bool Equals(WearLook other) => Bits == other.Bits;
        public override bool Equals(object obj) => obj is WearLook other && Equals(other);
        public override int GetHashCode() => Bits;
        public static bool operator ==(WearLook a, WearLook b) => a.Bits == b.Bits;
        public static bool operator !=(WearLook a, WearLook b) => a.Bits != b.Bits;
        public override string ToString() => Bits == 0 ? "new" : Bits == 1 ? "worn" : "broken";
    }

    // Which of a prefab's renderers a look shows, and which look a piece has now.
    internal static class WearLooks
    {
        /// <summary>
        /// False for a renderer under the prefab's wear objects that this look hides (m_new, m_worn,
        /// m_broken by health), under the wet object, or under a snow cap (caps are drawn apart).
        /// </summary>
        internal static bool IsShown(GameObject prefab, WearLook look, Transform t)
        {
            WearNTear wnt = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            if (wnt == null || t == null) return true;
            if (Under(t, wnt.m_new)) return look.Bits == 0;
            if (Under(t, wnt.m_worn)) return look.Bits == 1;
            if (Under(t, wnt.m_broken)) return look.Bits == 2;
            if (Under(t, wnt.m_wet)) return false;
            return !((wnt.m_snow != null && Under(t, wnt.m_snow.gameObject))
                || (wnt.m_snowWorn != null && Under(t, wnt.m_snowWorn.gameObject))
                || (wnt.m_snowBroken != null && Under(t, wnt.m_snowBroken.gameObject)));
        }

        /// <summary>The look of a piece from its saved health against the prefab's full health:
        /// above 75 % new, above 25 % worn, else broken. A piece with no saved health is new.</summary>
        internal static WearLook Of(ZDO zdo, GameObject prefab)
        {
            WearNTear wnt = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            if (zdo == null || wnt == null || wnt.m_health <= 0f) return WearLook.New;
            float h = zdo.GetFloat(ZDOVars.s_health, wnt.m_health) / wnt.m_health;
            return new WearLook((byte)(h > 0.75f ? 0 : h > 0.25f ? 1 : 2));
        }

        private static bool Under(Transform t, GameObject root)
        {
            if (root == null) return false;
            Transform r = root.transform;
            for (Transform p = t; p != null; p = p.parent)
                if (p == r) return true;
            return false;
        }
    }
}
