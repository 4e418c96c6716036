/*
 * Forwards cache reads and writes to FarCache, always in the Global scope, so callers pass only a
 * bucket and key; keys are built by FarCache.Key from the given parts.
 */
using BepInEx;
using BelriNia.EasyBake;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    internal static class ImpostorDiskCache
    {
        internal static bool TryRead(string bucket, string key, out byte[] data)
        {
            return FarCache.TryRead(FarCacheScope.Global, bucket, key, out data);
        }

        internal static void Write(string bucket, string key, byte[] data)
        {
            FarCache.Write(FarCacheScope.Global, bucket, key, data);
        }

        internal static string Key(params object[] parts)
        {
            return FarCache.Key(parts);
        }
    }
}
