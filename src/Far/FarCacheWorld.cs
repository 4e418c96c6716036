using System;
using System.Globalization;
using System.IO;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Opens the far cache's folder for the world in use (Root/worlds/uid) and the shared set folder,
    /// closes it when the world closes, and keeps all worlds' folders under their joint cap by removing
    /// the least recently visited worlds first.
    /// </summary>
    internal static class FarCacheWorld
    {
        private static bool s_hooked;

        internal static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EbmFarWorldEvents.WhenWorldReady(_ => { if (FarCache.Enabled) Open(); });
            EbmFarWorldEvents.WorldClosed += FarCache.ClearWorld;
        }

        internal static void Open()
        {
            long uid = EbmFarWorldEvents.WorldUid;
            if (uid == 0L) return;
            string id = uid.ToString(CultureInfo.InvariantCulture);
            string dir = Path.Combine(FarCache.Root, "worlds", id);
            try { Directory.CreateDirectory(dir); Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow); }
            catch (Exception e) { EasyBakeLog.Warn("[FarCache] world folder " + dir + " unusable: " + e.Message); return; }
            FarCache.SetSharedSet();
            FarCache.SetWorld(dir, id);
            FarCache.Queue(() =>
            {
                string sets = FarCache.RemoveOtherSets();
                string worlds = TrimWorlds(dir);
                return () => EasyBakeLog.Info("[FarCache] world " + id + " open (" + dir + ")" + (sets.Length > 0 ? "; " + sets : "") + (worlds.Length > 0 ? "; " + worlds : ""));
            });
        }

        // Other worlds' folders, oldest visit first, go until every world together fits its cap.
        private static string TrimWorlds(string keep)
        {
            DirectoryInfo root = new DirectoryInfo(Path.GetDirectoryName(keep));
            if (!root.Exists) return "";
            DirectoryInfo[] worlds = root.GetDirectories();
            Array.Sort(worlds, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            long total = 0L;
            foreach (DirectoryInfo w in worlds) total += FarCache.Count(w.FullName);
            int removed = 0;
            foreach (DirectoryInfo w in worlds)
            {
                if (total <= FarCache.AllWorldsCapBytes) break;
                if (string.Equals(w.FullName.TrimEnd('\\', '/'), keep.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) continue;
                long bytes = FarCache.Count(w.FullName);
                try { w.Delete(true); total -= bytes; removed++; }
                catch (Exception e) { EasyBakeLog.Debug("[FarCache] could not remove world folder " + w.Name + ": " + e.Message); }
            }
            return removed > 0 ? removed + " least recently visited world folder(s) removed (all worlds over " + (FarCache.AllWorldsCapBytes >> 20) + " MB)" : "";
        }
    }
}
