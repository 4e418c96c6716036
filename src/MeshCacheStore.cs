/*
 * Keeps baked zone geometry on disk, one folder per world and role and one file per zone, and
 * hands it back to the baker. KickPreload sets the current world folder and fills s_preloaded from
 * its files on a worker thread. TryLoad takes a zone from memory or disk and checks it against the
 * current settings key and the prefab prints. QueueSave serialises on the calling thread and
 * queues the bytes for a single SaveWorker, which writes them in s_saveOrder and trims the folder
 * to its size cap. The shared zone maps, the save queue and the async counters are guarded by
 * s_lock; the material registry is not.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // The zone-bake disk cache: one folder per world under BepInEx/cache/BelriNia/cache/<worldUid>/
    // (with a host and a client folder when SeparateRoleFolders is on), one file per zone. A file
    // holds the zone's near and far batches, the pieces it covers with their poses, a print of
    // every building model it was baked from and the bake settings; it is written on a worker
    // thread and read back by the same code. Saved zones are preloaded into memory near the player
    // (or all of them), and the material registry turns saved material keys back into materials.
    internal static class MeshCacheStore
    {
        // One merged batch as the bake combined it: plain arrays, no Unity object.
        internal sealed class CachedBatchData
        {
            /// <summary>
            /// Written as an empty string when null, so it reads back as "", never null;
            /// FindMaterial resolves it on load.
            /// </summary>
            public string MaterialName;
            public int SourceMeshId;
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Vector4[] Tangents;
            public Vector2[] Uvs;
            public int[] Indices;
            public bool IndexFormatUInt32;
            /// <summary>
            /// Each setting is stored as a single byte, written in this order right after
            /// IndexFormatUInt32.
            /// </summary>
            public byte ShadowCastingMode, ReceiveShadows, LightProbeUsage, ReflectionProbeUsage, MotionVectorMode;

            internal long Bytes
            {
                get
                {
                    // Counts geometry only: 12 bytes per Vector3, 16 per tangent, 8 per UV, 4 per
                    // index. For example, 1000 vertices with normals, tangents and UVs plus 3000
                    // indices gives 12000+12000+16000+8000+12000 = 60000.
                    return (Vertices != null ? Vertices.Length * 12L : 0) + (Normals != null ? Normals.Length * 12L : 0)
                        + (Tangents != null ? Tangents.Length * 16L : 0) + (Uvs != null ? Uvs.Length * 8L : 0)
                        + (Indices != null ? Indices.Length * 4L : 0);
                }
            }
        }

        // One saved zone. Prefabs and Prints run in parallel: the model print each prefab had when
        // the zone was baked; so do Ids, Xforms and Classes: each piece handed to the bake, its
        // pose and how the bake drew it (MeshBaker's class).
        internal sealed class Zone
        {
            /// <summary>
            /// SettingsKey() at save time; TryLoad and the preload refuse the zone when it differs
            /// from the current key.
            /// </summary>
            public int Settings;
            public List<int> Prefabs = new List<int>();
            /// <summary>
            /// QueueSave rebuilds this list from Prefabs, so both lists always have the same count
            /// when serialised.
            /// </summary>
            public List<int> Prints = new List<int>();
            public List<ZDOID> Ids = new List<ZDOID>();
            /// <summary>
            /// Written with its own count, so the file does not tie its length to Ids.
            /// </summary>
            public List<Matrix4x4> Xforms = new List<Matrix4x4>();
            /// <summary>
            /// Serialise writes Classes[i] after each Ids[i], so this list needs at least as many
            /// entries as Ids.
            /// </summary>
            public List<byte> Classes = new List<byte>();
            public List<CachedBatchData> Near = new List<CachedBatchData>();
            public List<CachedBatchData> Far = new List<CachedBatchData>();

            internal long Bytes
            {
                get
                {
                    // Only batch geometry is counted; PreloadedSetBytes measures the piece lists
                    // separately.
                    long b = 0;
                    for (int i = 0; i < Near.Count; i++) b += Near[i].Bytes;
                    for (int i = 0; i < Far.Count; i++) b += Far[i].Bytes;
                    return b;
                }
            }
        }

        // Bumped whenever the layout below changes; older files are refused and rebuilt.
        private const int Version = 2;
        /// <summary>
        /// First four bytes of every file; Deserialise returns null when they differ.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'E', (byte)'B', (byte)'M', (byte)'C' };
        /// <summary>
        /// Zone files are named "&lt;x&gt;_&lt;y&gt;.ebz", so zone (-3,12) is "-3_12.ebz".
        /// </summary>
        private const string Ext = ".ebz";
        // PreloadNearOnly / PreloadSlim hold zones within this many zones of the player.
        private const int NearZones = 4;

        /// <summary>
        /// Null when Initialize failed or has not run; On then reads false and WorldDir returns
        /// null, which turns the cache off.
        /// </summary>
        internal static string BaseDir { get; private set; }

        /// <summary>
        /// Guards s_preloaded, s_onDisk, s_savedAt, s_saveQueue, s_saveOrder, s_saveRunning and the
        /// a_ counters.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// Folder of the world being played, set by KickPreload. While it is null, TryLoad,
        /// QueueSave, Drop and ZoneEmpty do nothing.
        /// </summary>
        private static string s_worldDir;
        /// <summary>
        /// The world whose preload was started; the preload worker compares it with its own uid and
        /// stops once another world has replaced it.
        /// </summary>
        private static long s_preloadUid;
        private static readonly Dictionary<Vector2s, Zone> s_preloaded = new Dictionary<Vector2s, Zone>();
        /// <summary>
        /// Zones known to have a file, filled by the preload scan and by finished writes, so
        /// HasDiskFile can answer without touching the disk.
        /// </summary>
        private static readonly HashSet<Vector2s> s_onDisk = new HashSet<Vector2s>();
        /// <summary>
        /// Time.realtimeSinceStartup of each zone's last QueueSave, read by SavedAgo.
        /// </summary>
        private static readonly Dictionary<Vector2s, float> s_savedAt = new Dictionary<Vector2s, float>();
        /// <summary>
        /// Latest serialised bytes per zone; a second save before the write replaces the bytes
        /// without taking another slot in s_saveOrder.
        /// </summary>
        private static readonly Dictionary<Vector2s, byte[]> s_saveQueue = new Dictionary<Vector2s, byte[]>();
        /// <summary>
        /// FIFO of zones to write. It can still hold zones removed from s_saveQueue; SaveWorker
        /// skips those.
        /// </summary>
        private static readonly Queue<Vector2s> s_saveOrder = new Queue<Vector2s>();
        /// <summary>
        /// True while a SaveWorker runs; QueueSave starts a new worker only when this is false.
        /// </summary>
        private static bool s_saveRunning;
        /// <summary>
        /// Buffer reused by low-garbage Serialise calls; ToArray copies the bytes out, so the
        /// buffer can be reset on the next call.
        /// </summary>
        private static MemoryStream s_pool;

        // Counters: the 30 s summary and the async save summary.
        private static int c_loads, c_memLoads, c_saves, c_rejects, c_drops, c_capDeletes, c_slimReleased;
        /// <summary>
        /// Writes, bytes and worker milliseconds since the last AsyncSaveSummary, which resets
        /// them.
        /// </summary>
        private static int a_writes; private static long a_bytes; private static double a_ms;
        private static string s_lastReject;
        /// <summary>
        /// Time.unscaledTime after which SummaryTick may log again.
        /// </summary>
        private static float s_nextSummary;

        // ---- folders ------------------------------------------------------------------------

        internal static void Initialize()
        {
            try
            {
                BaseDir = Path.Combine(Paths.CachePath, "BelriNia");
                // Resets the world state so that the next KickPreload runs again, even for the
                // same world.
                s_preloadUid = 0L; s_worldDir = null;
                Directory.CreateDirectory(Path.Combine(BaseDir, "cache"));
                EasyBakeLog.Debug("[Cache] disk cache at " + Path.Combine(BaseDir, "cache"));
            }
            catch (Exception e) { BaseDir = null; EasyBakeLog.Warn("[Cache] no cache folder: " + e.Message); }
        }

        /// <summary>
        /// 0 means no world; KickPreload and PreloadKickedFor treat 0 as nothing to do.
        /// </summary>
        internal static long TryGetWorldUid()
        {
            return ZNet.World != null ? ZNet.World.m_uid : 0L;
        }

        private static string WorldDir(long uid)
        {
            if (BaseDir == null) return null;
            // The uid becomes 16 lowercase hex digits, e.g. 255 gives "00000000000000ff", so each
            // world has a fixed-width folder name.
            string dir = Path.Combine(BaseDir, "cache", uid.ToString("x16"));
            // The role subfolder is used when the setting is on or not yet bound; with no ZNet
            // instance the role counts as host.
            if (BelriNiaPlugin.CacheSeparateRoleFolders == null || BelriNiaPlugin.CacheSeparateRoleFolders.Value)
                dir = Path.Combine(dir, ZNet.instance == null || ZNet.instance.IsServer() ? "host" : "client");
            return dir;
        }

        private static string FileOf(string dir, Vector2s z) { return Path.Combine(dir, z.x + "_" + z.y + Ext); }

        /// <summary>
        /// Turns "x_y" back into a zone and returns false for anything else. "3_4.ebz.tmp" becomes
        /// "3_4.ebz", whose second part fails short.TryParse; values outside the short range fail
        /// too.
        /// </summary>
        private static bool TryZoneOf(string file, out Vector2s z)
        {
            z = new Vector2s(0, 0);
            string[] p = Path.GetFileNameWithoutExtension(file).Split('_');
            short x, y;
            if (p.Length != 2 || !short.TryParse(p[0], out x) || !short.TryParse(p[1], out y)) return false;
            z = new Vector2s(x, y);
            return true;
        }

        internal static bool WorldHasCache(long uid)
        {
            string dir = WorldDir(uid);
            // True only when the role folder exists and holds at least one zone file.
            return dir != null && Directory.Exists(dir) && Directory.GetFiles(dir, "*" + Ext).Length > 0;
        }

        private static bool On { get { return BaseDir != null && BelriNiaPlugin.CachePersistEnabled != null && BelriNiaPlugin.CachePersistEnabled.Value; } }

        // The settings a bake depends on; a zone baked under others is not used.
        private static int SettingsKey()
        {
            // Before the config is bound, the key rests on Version alone.
            if (BelriNiaPlugin.BatchingMinPiecesPerBatch == null) return Version * 397;
            // Example: Version 2, min pieces 5, min instances 3, instancing on, the other flags
            // off: ((794+5)*31+3)*8+1 = 198177. Because Version is part of the key, bumping it
            // changes every key too.
            return ((Version * 397 + BelriNiaPlugin.BatchingMinPiecesPerBatch.Value) * 31 + BelriNiaPlugin.BatchingMinInstancesPerPrefab.Value) * 8
                + (BelriNiaPlugin.BatchingInstancingEnabled.Value ? 1 : 0) + (BelriNiaPlugin.BatchingDamageablePieces.Value ? 2 : 0)
                + (BelriNiaPlugin.BatchingDamageableLowCountGroups.Value ? 4 : 0) + (BelriNiaPlugin.BatchingFarTierEnabled.Value ? 397 * 8 : 0);
        }

        // ---- preload ------------------------------------------------------------------------

        internal static bool PreloadKickedFor(long uid) { return uid != 0L && s_preloadUid == uid; }

        // Reads this world's saved zones into memory on a worker thread: all of them, or only
        // those near the player when PreloadNearOnly or PreloadSlim is on.
        internal static void KickPreload(long uid)
        {
            // Returns early when this world was already started, so repeated calls cost nothing.
            if (!On || uid == 0L || s_preloadUid == uid) return;
            string dir = WorldDir(uid);
            if (dir == null) return;
            // The previous world's zones are cleared under the lock before the folder switches, so
            // loads never mix two worlds.
            lock (s_lock) { s_preloaded.Clear(); s_onDisk.Clear(); s_savedAt.Clear(); }
            s_worldDir = dir; s_preloadUid = uid;
            // Touches the world folder, not the role folder, so EnforceAllWorldsCap sees this
            // world as the most recently visited. On failure the world stays current but nothing
            // is preloaded.
            try { Directory.CreateDirectory(dir); Directory.SetLastWriteTimeUtc(Path.Combine(BaseDir, "cache", uid.ToString("x16")), DateTime.UtcNow); }
            catch (Exception e) { EasyBakeLog.Debug("[Cache] world folder: " + e.Message); return; }
            // Runs before the scan; the current world is exempt from it.
            EnforceAllWorldsCap(uid);
            bool near = (BelriNiaPlugin.CachePreloadNearOnly != null && BelriNiaPlugin.CachePreloadNearOnly.Value) || SlimOn;
            // The player's zone at kick time; the worker filters against this fixed centre.
            Vector2s centre = ZNet.instance != null ? ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()) : new Vector2s(0, 0);
            bool keepOther = BelriNiaPlugin.CacheKeepOtherSettings == null || BelriNiaPlugin.CacheKeepOtherSettings.Value;
            // Read here, on the calling thread, so the worker uses one fixed key for the whole
            // scan.
            int settings = SettingsKey();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                int read = 0, deleted = 0;
                string[] files;
                // The folder can go while the worker waits (a cache cleared by hand): nothing to preload then.
                try { files = Directory.GetFiles(dir, "*" + Ext); }
                catch (Exception e) { EasyBakeLog.Debug("[Cache] preload: " + e.Message); return; }
                foreach (string file in files)
                {
                    Vector2s z;
                    if (!TryZoneOf(file, out z)) continue;
                    // Checked before each file, so a world switch stops this scan quietly, without
                    // the summary log.
                    if (s_preloadUid != uid) return; // superseded by another world
                    // Every parsed file is recorded, even one skipped as far away, so TryLoad
                    // knows it can read it later.
                    lock (s_lock) s_onDisk.Add(z);
                    // A square test: with NearZones 4 and the player in zone (10,-2), only x 6..14
                    // and y -6..2 are read, at most 81 zones.
                    if (near && (Math.Abs(z.x - centre.x) > NearZones || Math.Abs(z.y - centre.y) > NearZones)) continue;
                    Zone zone = ReadFile(file);
                    // An unreadable file stays in s_onDisk; TryLoad reads it again later and
                    // refuses it there.
                    if (zone == null) continue;
                    if (zone.Settings != settings)
                    {
                        // Such a file is deleted only when KeepOtherSettings is off; otherwise it
                        // stays on disk but is not loaded.
                        if (!keepOther) { TryDelete(file); lock (s_lock) s_onDisk.Remove(z); deleted++; }
                        continue;
                    }
                    lock (s_lock) s_preloaded[z] = zone;
                    read++;
                }
                EasyBakeLog.Debug(string.Format("[Cache] preload of world {0:x16}: {1} zone(s) in memory{2}{3}", uid, read,
                    near ? " (near the player only)" : "", deleted > 0 ? ", " + deleted + " baked under other settings deleted" : ""));
            });
        }

        private static bool SlimOn { get { return BelriNiaPlugin.CachePreloadSlim != null && BelriNiaPlugin.CachePreloadSlim.Value; } }

        internal static long PreloadedBytes(out int zones)
        {
            long b = 0;
            // Sums Zone.Bytes under the lock, so the count and the total come from the same
            // moment.
            lock (s_lock) { zones = s_preloaded.Count; foreach (Zone z in s_preloaded.Values) b += z.Bytes; }
            return b;
        }

        internal static long PreloadedSetBytes(out int ids, out int xforms)
        {
            ids = 0; xforms = 0;
            lock (s_lock) foreach (Zone z in s_preloaded.Values) { ids += z.Ids.Count; xforms += z.Xforms.Count; }
            // A ZDOID is 12 bytes, a matrix 64.
            return ids * 12L + xforms * 64L;
        }

        internal static string SlimSummary()
        {
            int zones;
            long b = PreloadedBytes(out zones);
            // SummaryTick does not reset c_slimReleased, so this count runs for the whole session.
            return string.Format("cache preload slim {0}: {1} zone(s) held, {2:0.0} MB, {3} released once built",
                SlimOn ? "on" : "off", zones, b / 1048576.0, c_slimReleased);
        }

        // ---- load ---------------------------------------------------------------------------

        // The saved bake of a zone, from memory or its file. False when there is none or it was
        // refused (other settings, a changed building model, an unreadable file).
        internal static bool TryLoad(Vector2s coord, out Zone zone, out string why)
        {
            zone = null; why = null;
            // Also false before KickPreload has chosen a world folder.
            if (!On || s_worldDir == null) { why = "cache off"; return false; }
            bool fromMemory;
            lock (s_lock)
            {
                fromMemory = s_preloaded.TryGetValue(coord, out zone);
                // Slim: a built zone's copy leaves memory; its file holds the same bake.
                if (fromMemory && SlimOn) { s_preloaded.Remove(coord); c_slimReleased++; }
            }
            string file = FileOf(s_worldDir, coord);
            if (!fromMemory)
            {
                // HasDiskFile also counts a zone whose save is still queued; File.Exists covers
                // files the preload scan has not reached yet.
                if (!HasDiskFile(coord) && !File.Exists(file)) { why = "no file"; return false; }
                zone = ReadFile(file);
                if (zone == null) { why = "unreadable"; Refuse(coord, file, why); return false; }
            }
            // Memory copies are checked too, because settings can change after the preload.
            if (zone.Settings != SettingsKey())
            {
                why = "baked under other settings";
                // The file is deleted only when KeepOtherSettings is explicitly off; otherwise it
                // is only counted as refused.
                if (BelriNiaPlugin.CacheKeepOtherSettings != null && !BelriNiaPlugin.CacheKeepOtherSettings.Value) Refuse(coord, file, why);
                else { c_rejects++; s_lastReject = why; }
                zone = null;
                return false;
            }
            // One mismatching print refuses the whole zone and deletes its file. A prefab that has
            // since gone prints 0, so it mismatches any nonzero print it was saved with.
            if (BelriNiaPlugin.CacheRejectChangedPrefabs == null || BelriNiaPlugin.CacheRejectChangedPrefabs.Value)
                for (int i = 0; i < zone.Prefabs.Count; i++)
                    if (PrefabPrint(zone.Prefabs[i]) != zone.Prints[i])
                    {
                        GameObject p = SafePrefab.Get(zone.Prefabs[i]);
                        why = "building model changed: " + (p != null ? p.name : "missing prefab " + zone.Prefabs[i]);
                        Refuse(coord, file, why);
                        zone = null;
                        return false;
                    }
            c_loads++;
            if (fromMemory) c_memLoads++;
            // Loads count as use for the least-recently-used cap.
            try { File.SetLastWriteTimeUtc(file, DateTime.UtcNow); } catch { }
            return true;
        }

        private static void Refuse(Vector2s coord, string file, string why)
        {
            // Unlike a settings refusal kept on disk, every path through here deletes the file and
            // forgets the zone.
            c_rejects++;
            s_lastReject = why;
            Forget(coord, file);
            if (BelriNiaPlugin.VerboseZoneLogging != null && BelriNiaPlugin.VerboseZoneLogging.Value)
                EasyBakeLog.Debug($"[Cache] zone ({coord.x},{coord.y}) refused: {why}; it rebuilds");
        }

        private static void Forget(Vector2s coord, string file)
        {
            // Clears the three maps under the lock, then deletes outside it. It leaves s_saveQueue
            // alone, which is why ZoneEmpty and Drop remove the queued bytes first.
            lock (s_lock) { s_preloaded.Remove(coord); s_onDisk.Remove(coord); s_savedAt.Remove(coord); }
            TryDelete(file);
        }

        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); } catch (Exception e) { EasyBakeLog.Debug("[Cache] delete failed: " + e.Message); }
        }

        /// <summary>
        /// True for a written file and for a zone queued but not yet written.
        /// </summary>
        internal static bool HasDiskFile(Vector2s coord) { lock (s_lock) return s_onDisk.Contains(coord) || s_saveQueue.ContainsKey(coord); }
        internal static bool SavePending(Vector2s coord) { lock (s_lock) return s_saveQueue.ContainsKey(coord); }

        // Seconds since this session last saved the zone; infinity when it did not.
        internal static float SavedAgo(Vector2s coord)
        {
            float at;
            lock (s_lock) if (!s_savedAt.TryGetValue(coord, out at)) return float.PositiveInfinity;
            // Uses the same clock as QueueSave's stamp, so the difference is in real seconds.
            return Time.realtimeSinceStartup - at;
        }

        // A zone that is known delivered and empty: its saved bake would bring demolished
        // buildings back.
        internal static void ZoneEmpty(Vector2s coord)
        {
            // Does nothing unless EmptyZoneDropsCache is on and a world folder is set.
            if (s_worldDir == null || BelriNiaPlugin.CacheEmptyZoneDropsCache == null || !BelriNiaPlugin.CacheEmptyZoneDropsCache.Value) return;
            if (!HasDiskFile(coord)) return;
            // Removing the queued bytes first keeps the worker from writing the zone back after
            // its file is deleted; its slot in s_saveOrder is skipped.
            lock (s_lock) s_saveQueue.Remove(coord);
            Forget(coord, FileOf(s_worldDir, coord));
            c_drops++;
        }

        // Forgets a zone's saved bake (ebm_rebake, a stale bake).
        internal static void Drop(Vector2s coord)
        {
            if (s_worldDir == null) return;
            lock (s_lock) s_saveQueue.Remove(coord);
            Forget(coord, FileOf(s_worldDir, coord));
        }

        // ---- save ---------------------------------------------------------------------------

        // Serialises the zone on the main thread (it reads the building models for their prints)
        // and hands the bytes to the save worker. The in-memory copy is refreshed unless slim.
        internal static void QueueSave(Vector2s coord, Zone zone)
        {
            if (!On || s_worldDir == null || zone == null) return;
            // Settings and prints are stamped at save time, so a later TryLoad compares them
            // against the game as it was when these bytes were made.
            zone.Settings = SettingsKey();
            zone.Prints.Clear();
            for (int i = 0; i < zone.Prefabs.Count; i++) zone.Prints.Add(PrefabPrint(zone.Prefabs[i]));
            byte[] bytes = Serialise(zone);
            lock (s_lock)
            {
                // The order gets a slot only once per pending zone; a newer save replaces the
                // bytes but keeps the first position.
                if (!s_saveQueue.ContainsKey(coord)) s_saveOrder.Enqueue(coord);
                s_saveQueue[coord] = bytes;
                s_savedAt[coord] = Time.realtimeSinceStartup;
                // Without slim the caller's Zone object itself is held for later loads.
                if (SlimOn) s_preloaded.Remove(coord); else s_preloaded[coord] = zone;
                c_saves++;
                // A worker already running will pick this entry up, since it drains until the
                // order is empty.
                if (s_saveRunning) return;
                s_saveRunning = true;
            }
            // The folder and cap are captured, so this worker keeps writing to this world even if
            // s_worldDir changes.
            string dir = s_worldDir;
            // Megabytes to bytes; 0 or less means no cap, because the worker checks cap > 0.
            long cap = BelriNiaPlugin.CacheMaxMBPerWorld != null ? BelriNiaPlugin.CacheMaxMBPerWorld.Value * 1048576L : 0L;
            ThreadPool.QueueUserWorkItem(_ => SaveWorker(dir, cap));
        }

        private static void SaveWorker(string dir, long cap)
        {
            while (true)
            {
                Vector2s z; byte[] bytes;
                lock (s_lock)
                {
                    // A zone dropped after it was queued leaves its slot in the order behind.
                    do
                    {
                        // s_saveRunning is cleared under the same lock as the empty check, so a
                        // QueueSave either sees the worker running, and its entry gets written, or
                        // starts a new worker.
                        if (s_saveOrder.Count == 0) { s_saveRunning = false; return; }
                        z = s_saveOrder.Dequeue();
                    } while (!s_saveQueue.TryGetValue(z, out bytes));
                }
                Stopwatch sw = Stopwatch.StartNew();
                string file = FileOf(dir, z);
                try
                {
                    Directory.CreateDirectory(dir);
                    // Written aside and moved over, so a crash never leaves half a file.
                    File.WriteAllBytes(file + ".tmp", bytes);
                    // The overload with true overwrites an existing zone file.
                    File.Move(file + ".tmp", file, true);
                    lock (s_lock) { s_onDisk.Add(z); a_writes++; a_bytes += bytes.Length; }
                    // The folder is trimmed after each write, with the new file kept.
                    if (cap > 0) EnforceWorldCap(dir, cap, file);
                }
                catch (Exception e) { EasyBakeLog.Debug("[Cache] save of zone (" + z.x + "," + z.y + ") failed: " + e.Message); }
                lock (s_lock)
                {
                    a_ms += sw.Elapsed.TotalMilliseconds;
                    // Only the bytes written are dequeued; a newer save of the zone stays queued.
                    if (s_saveQueue.TryGetValue(z, out byte[] now) && now == bytes) s_saveQueue.Remove(z);
                }
            }
        }

        // At quit: gives the save worker up to ms milliseconds to finish the queue.
        internal static void FlushPendingSaves(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 5 ms until the queue is empty and no worker runs, or the time is up.
            while (sw.ElapsedMilliseconds < ms)
            {
                lock (s_lock) if (s_saveQueue.Count == 0 && !s_saveRunning) return;
                Thread.Sleep(5);
            }
            int left;
            lock (s_lock) left = s_saveQueue.Count;
            EasyBakeLog.Warn("[Cache] " + left + " zone save(s) still pending at quit; those zones rebuild next session");
        }

        // Least recently used files go first; the one just written stays.
        private static void EnforceWorldCap(string dir, long cap, string keep)
        {
            // Only .ebz files count, so a .tmp left behind is neither measured nor deleted here.
            List<FileInfo> files = new List<FileInfo>(new DirectoryInfo(dir).GetFiles("*" + Ext));
            long total = 0;
            foreach (FileInfo f in files) total += f.Length;
            if (total <= cap) return;
            // Oldest write time first; TryLoad touches files it loads, so zones in use sort late.
            files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            foreach (FileInfo f in files)
            {
                // For example, with a 100 MB cap and 130 MB on disk, removing the oldest 20 MB and
                // 15 MB files leaves 95 MB and stops.
                if (total <= cap) break;
                if (f.FullName == Path.GetFullPath(keep)) continue;
                Vector2s z;
                total -= f.Length;
                // The zone leaves the in-memory sets too, so HasDiskFile and TryLoad no longer
                // expect the deleted file.
                if (TryZoneOf(f.Name, out z)) lock (s_lock) { s_onDisk.Remove(z); s_preloaded.Remove(z); }
                TryDelete(f.FullName);
                c_capDeletes++;
            }
        }

        // The least recently visited other world goes first; the current one is never removed.
        private static void EnforceAllWorldsCap(long current)
        {
            long cap = BelriNiaPlugin.CacheMaxMBAllWorlds != null ? BelriNiaPlugin.CacheMaxMBAllWorlds.Value * 1048576L : 0L;
            if (cap <= 0) return;
            try
            {
                // Each world folder is measured with its host and client subfolders
                // (AllDirectories).
                List<DirectoryInfo> worlds = new List<DirectoryInfo>(new DirectoryInfo(Path.Combine(BaseDir, "cache")).GetDirectories());
                Dictionary<DirectoryInfo, long> size = new Dictionary<DirectoryInfo, long>();
                long total = 0;
                foreach (DirectoryInfo w in worlds)
                {
                    long s = 0;
                    foreach (FileInfo f in w.GetFiles("*" + Ext, SearchOption.AllDirectories)) s += f.Length;
                    size[w] = s; total += s;
                }
                // Sorted by folder write time, which KickPreload touches for each world it opens.
                worlds.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                foreach (DirectoryInfo w in worlds)
                {
                    if (total <= cap) break;
                    // The current world is skipped but still counts toward the total, so the cap
                    // can stay exceeded when it alone is larger.
                    if (w.Name == current.ToString("x16")) continue;
                    w.Delete(true);
                    total -= size[w];
                    EasyBakeLog.Info("[Cache] MaxMBAllWorlds: removed the saved zones of world " + w.Name + " (least recently visited)");
                }
            }
            catch (Exception e) { EasyBakeLog.Debug("[Cache] all-worlds cap: " + e.Message); }
        }

        // ---- the file format ----------------------------------------------------------------

        internal static byte[] Serialise(Zone zone)
        {
            bool low = BelriNiaPlugin.CacheLowGarbage == null || BelriNiaPlugin.CacheLowGarbage.Value;
            // The pooled stream starts at 1 MiB and grows as needed; without low garbage each call
            // gets a fresh stream.
            MemoryStream ms = low ? (s_pool ?? (s_pool = new MemoryStream(1 << 20))) : new MemoryStream();
            ms.SetLength(0);
            // leaveOpen is true, so disposing the writer leaves the pooled stream usable.
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                // Header: the four magic bytes, then Version and Settings as Int32. Each list
                // after it is preceded by its count.
                w.Write(Magic); w.Write(Version); w.Write(zone.Settings);
                w.Write(zone.Prefabs.Count);
                for (int i = 0; i < zone.Prefabs.Count; i++) { w.Write(zone.Prefabs[i]); w.Write(zone.Prints[i]); }
                w.Write(zone.Ids.Count);
                // Deserialise reads each id back as an Int64 and a UInt32, then the class byte;
                // the two sides must stay in step.
                for (int i = 0; i < zone.Ids.Count; i++) { w.Write(zone.Ids[i].UserID); w.Write(zone.Ids[i].ID); w.Write(zone.Classes[i]); }
                w.Write(zone.Xforms.Count);
                // Sixteen floats per matrix through Unity's flat indexer, so 64 bytes each, read
                // back in the same index order.
                foreach (Matrix4x4 m in zone.Xforms) for (int i = 0; i < 16; i++) w.Write(m[i]);
                WriteBatches(w, zone.Near);
                WriteBatches(w, zone.Far);
            }
            return ms.ToArray();
        }

        private static void WriteBatches(BinaryWriter w, List<CachedBatchData> list)
        {
            w.Write(list.Count);
            foreach (CachedBatchData b in list)
            {
                // BinaryWriter writes strings length-prefixed in UTF-8, and ReadString reads the
                // same form.
                w.Write(b.MaterialName ?? ""); w.Write(b.SourceMeshId); w.Write(b.IndexFormatUInt32);
                w.Write(b.ShadowCastingMode); w.Write(b.ReceiveShadows); w.Write(b.LightProbeUsage);
                w.Write(b.ReflectionProbeUsage); w.Write(b.MotionVectorMode);
                // Vertices and Indices are written without a null flag, so both need to be
                // non-null here.
                w.Write(b.Vertices.Length);
                foreach (Vector3 v in b.Vertices) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                // Each optional stream is a flag, then the values (as many as the vertices).
                w.Write(b.Normals != null);
                if (b.Normals != null) foreach (Vector3 v in b.Normals) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                w.Write(b.Tangents != null);
                if (b.Tangents != null) foreach (Vector4 v in b.Tangents) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
                w.Write(b.Uvs != null);
                if (b.Uvs != null) foreach (Vector2 v in b.Uvs) { w.Write(v.x); w.Write(v.y); }
                w.Write(b.Indices.Length);
                foreach (int i in b.Indices) w.Write(i);
            }
        }

        // Null for a missing, foreign, older-version or truncated file.
        internal static Zone ReadFile(string file)
        {
            // Any exception, including end of stream on a truncated file, becomes null, which
            // callers treat as unreadable.
            try { return Deserialise(File.ReadAllBytes(file)); }
            catch (Exception) { return null; }
        }

        internal static Zone Deserialise(byte[] bytes)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
            {
                byte[] magic = r.ReadBytes(4);
                // Checking the length inside the loop makes a file shorter than four bytes return
                // null instead of throwing.
                for (int i = 0; i < 4; i++) if (magic.Length < 4 || magic[i] != Magic[i]) return null;
                if (r.ReadInt32() != Version) return null;
                Zone z = new Zone { Settings = r.ReadInt32() };
                // n is read once when the loop starts, then drives that many pairs.
                for (int n = r.ReadInt32(), i = 0; i < n; i++) { z.Prefabs.Add(r.ReadInt32()); z.Prints.Add(r.ReadInt32()); }
                for (int n = r.ReadInt32(), i = 0; i < n; i++) { z.Ids.Add(new ZDOID(r.ReadInt64(), r.ReadUInt32())); z.Classes.Add(r.ReadByte()); }
                for (int n = r.ReadInt32(), i = 0; i < n; i++)
                {
                    Matrix4x4 m = new Matrix4x4();
                    for (int k = 0; k < 16; k++) m[k] = r.ReadSingle();
                    z.Xforms.Add(m);
                }
                ReadBatches(r, z.Near);
                ReadBatches(r, z.Far);
                return z;
            }
        }

        private static void ReadBatches(BinaryReader r, List<CachedBatchData> into)
        {
            // The batch count comes first, then each batch in the order WriteBatches used.
            for (int n = r.ReadInt32(), k = 0; k < n; k++)
            {
                CachedBatchData b = new CachedBatchData
                {
                    MaterialName = r.ReadString(), SourceMeshId = r.ReadInt32(), IndexFormatUInt32 = r.ReadBoolean(),
                    ShadowCastingMode = r.ReadByte(), ReceiveShadows = r.ReadByte(), LightProbeUsage = r.ReadByte(),
                    ReflectionProbeUsage = r.ReadByte(), MotionVectorMode = r.ReadByte()
                };
                // The vertex count sizes every optional stream, which is why WriteBatches writes
                // each stream with one value per vertex; a stream of any other length would
                // misalign the rest of the file.
                int vc = r.ReadInt32();
                b.Vertices = new Vector3[vc];
                for (int i = 0; i < vc; i++) b.Vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (r.ReadBoolean()) { b.Normals = new Vector3[vc]; for (int i = 0; i < vc; i++) b.Normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                if (r.ReadBoolean()) { b.Tangents = new Vector4[vc]; for (int i = 0; i < vc; i++) b.Tangents[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                if (r.ReadBoolean()) { b.Uvs = new Vector2[vc]; for (int i = 0; i < vc; i++) b.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); }
                // The index count is read into the array size, then that many Int32 values follow.
                b.Indices = new int[r.ReadInt32()];
                for (int i = 0; i < b.Indices.Length; i++) b.Indices[i] = r.ReadInt32();
                into.Add(b);
            }
        }

        // A print of a building model: its meshes (name, size), materials and where each sits
        // under the root, rounded to a millimetre. 0 for a missing prefab.
        internal static int PrefabPrint(int prefabHash)
        {
            // 0 also matches whatever a missing prefab printed at save time, so a prefab that was
            // missing then and now passes.
            GameObject prefab = SafePrefab.Get(prefabHash);
            if (prefab == null) return 0;
            // The 32-bit FNV-1a offset basis; Fnv applies the matching prime.
            uint h = 2166136261;
            // inv * localToWorldMatrix gives each renderer's matrix relative to the prefab root,
            // so the root's own pose does not change the print.
            Matrix4x4 inv = prefab.transform.worldToLocalMatrix;
            foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                // "-" stands in for a missing mesh, so an empty slot still changes the hash.
                h = Fnv(h, mesh != null ? mesh.name + "/" + mesh.vertexCount + "/" + mesh.subMeshCount : "-");
                foreach (Material m in mr.sharedMaterials) h = Fnv(h, m != null ? m.name : "-");
                Vector3 p = (inv * mr.transform.localToWorldMatrix).GetColumn(3);
                // Millimetre rounding: x = 0.12345 m hashes as 123, so float noise below that does
                // not count as a change.
                h = Fnv(h, Mathf.RoundToInt(p.x * 1000f) + "," + Mathf.RoundToInt(p.y * 1000f) + "," + Mathf.RoundToInt(p.z * 1000f));
            }
            // The unsigned hash is reinterpreted as int and may be negative.
            return (int)h;
        }

        private static uint Fnv(uint h, string s)
        {
            // XOR with each UTF-16 character, then multiply; uint arithmetic wraps modulo 2^32 in
            // the default unchecked context.
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
            return h;
        }

        // ---- the material registry -----------------------------------------------------------

        private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

        // What a batch saves for its material: the (base) name and the shader.
        internal static string MaterialKey(Material mat, string baseName = null)
        {
            // A null material gives "", the same value a batch with no material name is saved
            // with.
            if (mat == null) return "";
            // For example, material "wood" with the Standard shader gives "wood@Standard".
            return (baseName ?? mat.name) + "@" + (mat.shader != null ? mat.shader.name : "");
        }

        internal static Material FindMaterial(string key)
        {
            Material m;
            // Null for a null key, an unknown key or a destroyed material, through Unity's
            // overloaded null check.
            return key != null && s_materials.TryGetValue(key, out m) && m != null ? m : null;
        }

        internal static void RegisterAssetMaterial(Material mat)
        {
            if (mat == null) return;
            string key = MaterialKey(mat);
            Material had;
            // The first material registered under a key is kept; it is replaced only once it has
            // been destroyed.
            if (!s_materials.TryGetValue(key, out had) || had == null) s_materials[key] = mat;
        }

        // Registers the materials of every prefab's renderers, yielding whenever the frame's
        // MaterialRegistryFrameBudgetMs is spent.
        internal static IEnumerator BuildMaterialRegistryAsync(ZNetScene scene, bool clear)
        {
            if (clear) s_materials.Clear();
            if (scene == null || scene.m_prefabs == null) yield break;
            // Falls back to 4 ms per frame before the config is bound.
            float budget = BelriNiaPlugin.MaterialRegistryFrameBudgetMs != null ? BelriNiaPlugin.MaterialRegistryFrameBudgetMs.Value : 4f;
            Stopwatch sw = Stopwatch.StartNew(), all = Stopwatch.StartNew();
            int frames = 1;
            // Iterates over a copy, so the scene's list can change during the yields without
            // breaking the loop.
            List<GameObject> prefabs = new List<GameObject>(scene.m_prefabs);
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null) continue;
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (Material m in mr.sharedMaterials) RegisterAssetMaterial(m);
                // The budget is checked after each whole prefab, so a frame can run over by one
                // prefab's work.
                if (sw.Elapsed.TotalMilliseconds >= budget) { frames++; yield return null; sw.Reset(); sw.Start(); }
            }
            EasyBakeLog.Debug(string.Format("[Cache] material registry: {0} material(s) from {1} prefab(s) in {2:0} ms over {3} frame(s)",
                s_materials.Count, prefabs.Count, all.Elapsed.TotalMilliseconds, frames));
        }

        // ---- summaries ----------------------------------------------------------------------

        // The save worker's work since the last call; null when it wrote nothing.
        internal static string AsyncSaveSummary()
        {
            lock (s_lock)
            {
                // Also logs when only queued saves remain, so a stalled queue shows up.
                if (a_writes == 0 && s_saveQueue.Count == 0) return null;
                string s = string.Format("async cache saves: {0} written ({1:0.0} MB, {2:0.0} ms on the worker), {3} queued",
                    a_writes, a_bytes / 1048576.0, a_ms, s_saveQueue.Count);
                // Reset inside the same lock, so no write falls between the report and the reset.
                a_writes = 0; a_bytes = 0; a_ms = 0;
                return s;
            }
        }

        internal static void SummaryTick()
        {
            float now = Time.unscaledTime;
            if (now < s_nextSummary) return;
            s_nextSummary = now + 30f;
            // Nothing is logged when nothing happened, but the 30 s window still moves on.
            if (c_loads + c_saves + c_rejects + c_drops + c_capDeletes == 0) return;
            EasyBakeLog.Debug(string.Format("[Cache] last 30 s: {0} zone(s) loaded ({1} from memory), {2} saved, {3} refused{4}, {5} dropped as empty, {6} removed by MaxMBPerWorld",
                c_loads, c_memLoads, c_saves, c_rejects, s_lastReject != null ? " (last: " + s_lastReject + ")" : "", c_drops, c_capDeletes));
            // c_slimReleased is left out and keeps counting for SlimSummary.
            c_loads = c_memLoads = c_saves = c_rejects = c_drops = c_capDeletes = 0;
            s_lastReject = null;
        }
    }
}
