/*
 * Holds the settings a kind is registered with. Default sets ReachScale to 1 and MidLodSource to
 * AuthoredFarLod, and leaves every other field at zero or false.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// The options a kind is registered with.
    /// </summary>
    public struct KindOptions
    {
        public float MaxDistance;
        public float ReachScale;
        public bool Understorey;
        public MidLodSource MidLodSource;
        public bool Distant;

        public static KindOptions Default
        {
            get
            {
                return new KindOptions { ReachScale = 1f, MidLodSource = MidLodSource.AuthoredFarLod };
            }
        }
    }
}
