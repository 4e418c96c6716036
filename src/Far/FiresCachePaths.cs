using System.IO;
using BepInEx;

namespace BelriNia.EasyBake.Far
{
    /// <summary>The folders under BepInEx's cache path that the far cache and the crash guard keep their files in.</summary>
    internal static class FiresCachePaths
    {
        /// <summary>BepInEx/cache/owner/part, e.g. For("BelriNia", "Far").</summary>
        internal static string For(string owner, string part)
        {
            return Path.Combine(Paths.CachePath, owner, part);
        }
    }
}
