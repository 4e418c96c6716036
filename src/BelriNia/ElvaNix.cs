using System.IO;

namespace BelriNia
{
    // A folder of the plug-in's own under BepInEx's cache folder, made when missing.
    internal static class ElvaNix
    {
        internal static string For(string name)
        {
            string dir = Path.Combine(BepInEx.Paths.CachePath, name);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
