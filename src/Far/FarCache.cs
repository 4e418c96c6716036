using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Disk cache for far view data (impostor pictures, far forest, far buildings). Results are deterministic
    /// output of deterministic input, so a key built from that input names the file that holds the result.
    ///
    /// Two scopes: world data under the current world's folder, and data shared by every world under one folder
    /// named after the current mod set ("set_" plus 16 hex characters). Each scope has its own byte cap; when a
    /// cap is exceeded, the least recently used files are removed first, except files read or written this
    /// session. Folders of older sets are removed once per session, keeping only the most recently used one.
    ///
    /// Every entry carries a magic value, its lengths and a CRC of the raw bytes and is stored deflated; a
    /// missing, truncated or damaged file is a miss (and is removed), never wrong data.
    /// </summary>
    internal static class FarCache
    {
        /// <summary>Version of the cache entry API.</summary>
        public const int ApiVersion = 1;

        /// <summary>File format of one entry; a file of another format is treated as a miss.</summary>
        private const uint FileMagic = 0x314B4346u; // "FCK1"
        /// <summary>
        /// Entries are selected by this extension. ".fc.tmp" does not end in it, so side files are
        /// not counted.
        /// </summary>
        private const string Ext = ".fc";
        /// <summary>Folder names of shared sets: "set_" plus 16 hex characters of the mod set identity.</summary>
        private const string SetPrefix = "set_";
        private const string Section = "10 - Far View Disk Cache";

        // Bound config values, read by any thread. Null until the plugin binds them.
        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<bool> s_skipUnchangedSaves;
        private static ConfigEntry<int> s_worldMb;
        private static ConfigEntry<int> s_allWorldsMb;
        private static ConfigEntry<int> s_globalMb;
        private static bool s_bound;
        /// <summary>The cache worker, created when its first job is queued.</summary>
        private static EbmFarWorker<Job, Done> s_worker;

        /// <summary>Write-backs left out since the last stats line (any thread).</summary>
        private static long s_skippedUnchanged;
        /// <summary>The explanatory debug line is logged once per process.</summary>
        private static bool s_saidSkipUnchanged;
        internal static bool SkipUnchangedSaves =>
            s_skipUnchangedSaves == null || s_skipUnchangedSaves.Value;
        internal static void NoteUnchangedSaveSkipped()
        {
            Interlocked.Increment(ref s_skippedUnchanged);
            if (!s_saidSkipUnchanged)
            {
                s_saidSkipUnchanged = true;
                EasyBakeLog.Debug("[FarCache] SkipUnchangedSaves: far zones just read from the cache are not " +
                                  "written back");
            }
        }

        /// <summary>Current world folder (null: no world loaded).</summary>
        private static string s_worldDir;
        /// <summary>Increments on every world change; lets a late read drop its callback.</summary>
        private static int s_session;

        // Counters for the periodic stats line.
        private static long s_reads;
        private static long s_hits;
        private static long s_writes;
        private static long s_bytesWritten;
        private static long s_bytesRead;
        private static long s_evicted;
        private static long s_bad;
        private static long s_workerTicks;
        private static long s_worstReadTicks;
        private static long s_evictLists;
        private static float s_nextStats;

        /// <summary>Folder of the current shared set (null until SetSharedSet).</summary>
        private static volatile string s_setDir;
        /// <summary>Most recently used other set folder kept by RemoveOtherSets; the shared cap removes it first.</summary>
        private static volatile string s_keepDir;

        private static bool s_saidLiveOverWorld;
        private static bool s_saidLiveOverGlobal;
        private static int s_setsSwept;
        /// <summary>Byte totals below which the cap does not list its folder again (0: always list).</summary>
        private static long s_worldRelistAt;
        private static long s_globalRelistAt;

        /// <summary>Largest buffer kept for reuse when low-garbage mode is on.</summary>
        private const int KeepBufferBytes = 4194304;
        /// <summary>
        /// Each thread gets its own read buffer. A ThreadStatic field starts null on every thread.
        /// </summary>
        [ThreadStatic]
        private static byte[] s_readBuffer;
        private static MemoryStream s_compressBuffer;
        private static uint[] s_crcTable;

        /// <summary>Id of the current world (null while none is open).</summary>
        public static string WorldId { get; private set; }

        /// <summary>Current shared set folder name (null before one was resolved).</summary>
        internal static string SetName { get; private set; }

        // Files read or written this session, stored as hashes of their full paths: the eviction never
        // deletes them.
        private static readonly HashSet<ulong> s_live = new HashSet<ulong>();

        internal static string Root => FiresCachePaths.For("BelriNia", "Far");

        /// <summary>Binds the cache's own config entries (called once from the plugin Awake).</summary>
        internal static void Initialize(ConfigFile config)
        {
            if (s_bound || config == null) return;
            s_bound = true;
            s_enabled = EbmConfigMove.Bind(config, Section, "Enabled", false,
                "Keeps far-view data on disk (impostor pictures, far forest, far buildings) so distant land " +
                "appears at once when you come back. Off: everything far is rebuilt each visit and nothing is " +
                "written. Stored under BepInEx/cache/BelriNia/Far.");
            s_skipUnchangedSaves = EbmConfigMove.Bind(config, Section, "SkipUnchangedSaves", true,
                "A far zone just read from the cache is not written straight back. A zone that really " +
                "changed is still saved. No visible effect; off = written back as before.");
            s_worldMb = EbmConfigMove.Bind(config, Section, "Max MB per world", 256,
                new ConfigDescription("Disk space one world's far data may use; the least recently used is removed first.",
                    new AcceptableValueRange<int>(16, 4096)));
            s_allWorldsMb = EbmConfigMove.Bind(config, Section, "Max MB all worlds", 1024,
                new ConfigDescription("Disk space all worlds' far data may use together; the least recently visited world is removed first.",
                    new AcceptableValueRange<int>(64, 16384)));
            s_globalMb = EbmConfigMove.Bind(config, Section, "Max MB shared", 512,
                new ConfigDescription("Disk space for far data shared by every world (impostor pictures).",
                    new AcceptableValueRange<int>(32, 8192)));
            FarCacheWorld.Hook();
            // Turning the cache on while a world is ready opens its folder at once, not at the
            // next world load.
            s_enabled.SettingChanged += (_, __) =>
            {
                if (Enabled && EbmFarWorldEvents.IsWorldReady) FarCacheWorld.Open();
            };
            // The stats tick is registered once, together with the bindings.
            FarRunner.Register("FarCache", null, StatsTick, true);
        }

        /// <summary>Fires whenever a world folder is selected.</summary>
        public static event Action OnWorldReady;

        /// <summary>True when the disk cache is turned on in the settings (read on any thread).</summary>
        public static bool Enabled => s_enabled != null && s_enabled.Value;

        /// <summary>True while a world folder is open.</summary>
        public static bool Ready => s_worldDir != null;

        /// <summary>Stable key for a set of deterministic input parts: FNV-1a 64 over the UTF-16 units of each
        /// part's invariant text form (null: a single NUL unit), then xored with 31 and multiplied once more
        /// after every part, so ("ab", "c") and ("a", "bc") stay apart. Floats and doubles use the round-trip
        /// text form ("R"). Returned as 16 hex characters.</summary>
        public static string Key(params object[] parts)
        {
            // FNV-1a 64 offset basis and prime. Key() with no parts returns "cbf29ce484222325".
            // Any change to this hashing changes every key and the set folder name, so all
            // existing files become misses.
            ulong h = 14695981039346656037UL;
            if (parts != null)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    string s = Part(parts[i]);
                    for (int c = 0; c < s.Length; c++)
                    {
                        // The hash takes whole UTF-16 units, not bytes, so it differs from FNV
                        // over UTF-8 text. It must stay this way to keep matching files already on
                        // disk.
                        h ^= s[c];
                        h *= 1099511628211UL;
                    }
                    // The separator after each part keeps ("ab", "c") and ("a", "bc") apart.
                    h ^= 31u;
                    h *= 1099511628211UL;
                }
            }
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>Reads an entry. A write not yet on disk is served from memory; otherwise the file is read
        /// and checked. False on a miss, while disabled, or when no folder is open for the scope.</summary>
        public static bool TryRead(FarCacheScope scope, string bucket, string key, out byte[] data)
        {
            data = null;
            if (!Enabled) return false;
            string path = PathFor(scope, bucket, key);
            if (path == null) return false;
            Interlocked.Increment(ref s_reads);

            // A file not written out yet is served from memory.
            long t0;
            lock (s_lock)
            {
                if (s_pending.TryGetValue(path, out byte[] d))
                {
                    data = d;
                    Interlocked.Increment(ref s_hits);
                    return true;
                }
            }

            t0 = Stopwatch.GetTimestamp();
            data = ReadFile(path);
            long cost = Stopwatch.GetTimestamp() - t0;
            if (cost > Interlocked.Read(ref s_worstReadTicks)) Interlocked.Exchange(ref s_worstReadTicks, cost);
            if (data == null) return false;
            Interlocked.Increment(ref s_hits);
            Interlocked.Add(ref s_bytesRead, data.Length);
            MarkLive(path);
            // A replay counts as use for the LRU order; the stamp is moved on the worker.
            Queue(() => { Touch(path); return null; });
            return true;
        }

        /// <summary>TryRead on the cache worker: the data lands on the calling thread with the continuation.
        /// done is called with null on a miss or when the world changed in the meantime.</summary>
        public static void ReadAsync(FarCacheScope scope, string bucket, string key, Action<byte[]> done)
        {
            if (done == null) return;
            // The session is taken now. A world change before the job finishes turns even a hit
            // into null, so no callback receives another world's data.
            int session = s_session;
            if (!Enabled || PathFor(scope, bucket, key) == null)
            {
                // Deterministic miss (cache off or no folder for this scope).
                EbmFarJobs.Schedule(WorkPriority.Normal, () => done(null));
                return;
            }
            Queue(() =>
            {
                // Enabled and the folder are checked again inside TryRead, because either may
                // change before the job runs.
                TryRead(scope, bucket, key, out byte[] d);
                return () => done(session == s_session ? d : null);
            });
        }

        /// <summary>Stores an entry (an existing one under the same key is replaced). No-op while disabled,
        /// while no folder is open for the scope, or for empty keys.</summary>
        public static void Write(FarCacheScope scope, string bucket, string key, byte[] data)
        {
            if (!Enabled || data == null) return;
            string path = PathFor(scope, bucket, key);
            if (path == null) return;
            // The entry goes into memory before the job is queued, so a TryRead right after Write
            // sees it even though the file does not exist yet.
            lock (s_lock) s_pending[path] = data;
            Queue(() => { WriteFile(scope, path, data); return null; });
        }

        /// <summary>Removes an entry so the next TryRead of that name is a miss.</summary>
        public static void Forget(FarCacheScope scope, string bucket, string key)
        {
            if (!Enabled) return;
            string path = PathFor(scope, bucket, key);
            if (path == null) return;
            // Removing the pending entry makes any queued WriteFile of this path return without
            // writing. The delete then runs after it on the worker.
            lock (s_lock) s_pending.Remove(path);
            Queue(() => { Delete(path, "forget"); return null; });
        }

        /// <summary>Bytes a bucket currently uses in its folder; 0 until the first measurement comes back.</summary>
        public static long BytesUsed(FarCacheScope scope, string bucket)
        {
            string dir = DirFor(scope, bucket);
            if (dir == null) return 0L;
            lock (s_lock)
            {
                if (s_dirBytes.TryGetValue(dir, out long b)) return b;
                // The 0 placeholder stops repeated calls from queuing more measurements before the
                // first one returns.
                s_dirBytes[dir] = 0L;
            }
            Queue(() =>
            {
                long v = Count(dir);
                lock (s_lock) s_dirBytes[dir] = v;
                return null;
            });
            return 0L;
        }

        /// <summary>Selects the folder for the opened world (null clears it) and raises OnWorldReady when a
        /// folder is set.</summary>
        internal static void SetWorld(string worldDir, string worldId)
        {
            // Bumping the session makes pending ReadAsync callbacks of the old world receive null.
            s_session++;
            lock (s_lock)
            {
                // The world total becomes unknown and its relist mark is cleared, so the next
                // eviction lists the new folder.
                s_worldBytes = -1;
                s_worldRelistAt = 0L;
            }
            s_worldDir = worldDir;
            WorldId = worldId;
            if (worldDir == null) return;
            try { OnWorldReady?.Invoke(); }
            catch (Exception e) { EasyBakeLog.Warn("[FarCache] an OnWorldReady handler failed: " + e.Message); }
        }

        /// <summary>Points the shared scope at the current mod set. Called once: one set for the whole
        /// session.</summary>
        internal static void SetSharedSet()
        {
            if (s_setDir != null) return;
            // The set name comes from Key, so a different ModTag, or a change to the
            // "shared-set-v1" text, starts a new folder.
            SetName = SetPrefix + Key("shared-set-v1", FarBuildingSources.ModTag);
            lock (s_lock) s_globalBytes = -1;
            s_setDir = Path.Combine(Root, SetName);
        }

        /// <summary>Closes the world folder; reports the files that could not be read this session.</summary>
        internal static void ClearWorld()
        {
            // Bad files are reported before the world closes, so each world's line covers only its
            // own files.
            SayBadSession();
            s_session++;
            lock (s_lock)
            {
                s_worldBytes = -1;
                s_worldRelistAt = 0L;
            }
            s_worldDir = null;
            WorldId = null;
        }

        /// <summary>World folder and shared folder byte caps in bytes (defaults until the plugin binds its
        /// entries).</summary>
        internal static long WorldCapBytes
        {
            // MB to bytes: 256 << 20 = 268,435,456.
            get => (long)(s_worldMb?.Value ?? 256) << 20;
        }
        /// <summary>Cap for the sum of all world folders.</summary>
        internal static long AllWorldsCapBytes =>
            (long)(s_allWorldsMb?.Value ?? 1024) << 20;
        internal static long GlobalCapBytes
        {
            get => (long)(s_globalMb?.Value ?? 512) << 20;
        }

        // ---- worker internals ---------------------------------------------

        /// <summary>Queues work on the cache worker; the action it returns (if any) runs with the
        /// continuation.</summary>
        internal static void Queue(Func<Action> work)
        {
            lock (s_lock)
            {
                // The worker is created under the lock, so concurrent first calls create only one.
                if (s_worker == null)
                {
                    s_worker = new EbmFarWorker<Job, Done>("FarCache", (j, d) =>
                    {
                        long start = Stopwatch.GetTimestamp();
                        try
                        {
                            // The returned action becomes the continuation. A failing job is
                            // logged and produces none.
                            d.Main = j.Work();
                        }
                        catch (Exception e)
                        {
                            d.Main = null;
                            EasyBakeLog.Debug("[FarCache] worker job failed: " + e.GetType().Name + ": " + e.Message);
                        }
                        Interlocked.Add(ref s_workerTicks, Stopwatch.GetTimestamp() - start);
                    });
                }
            }
            s_worker.QueueJob(new Job { Work = work }, d => d.Main?.Invoke());
        }

        private static string DirFor(FarCacheScope scope, string bucket)
        {
            if (!Enabled || string.IsNullOrEmpty(bucket)) return null;
            string safe = Safe(bucket);
            if (scope == FarCacheScope.Shared)
            {
                string setDir = s_setDir;
                return setDir != null ? Path.Combine(setDir, safe) : null;
            }
            string worldDir = s_worldDir;
            return worldDir != null ? Path.Combine(worldDir, safe) : null;
        }

        private static string PathFor(FarCacheScope scope, string bucket, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string dir = DirFor(scope, bucket);
            return dir != null ? Path.Combine(dir, Safe(key) + Ext) : null;
        }

        /// <summary>File-name safe form of a name: plain names (letters, digits, '-', '_', '.', up to 96
        /// characters, not starting with '.') stay, everything else becomes its key.</summary>
        internal static string Safe(string s)
        {
            // "worlds" and names longer than 96 characters are always replaced by their key. An
            // empty name reaches s[0], so callers pass only non-empty names, as DirFor and PathFor
            // check.
            if (s.Length <= 96 && s != "worlds")
            {
                bool plain = true;
                foreach (char ch in s)
                {
                    bool ok = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                              || ch == '-' || ch == '_' || ch == '.';
                    if (!ok)
                    {
                        plain = false;
                        break;
                    }
                }
                // A leading '.' would allow "." or "..", so such names are hashed.
                if (plain && s[0] != '.') return s;
            }
            return Key(s);
        }

        private static string Part(object o)
        {
            // A null part becomes one NUL unit, while "" adds no units, so Key(null) and Key("")
            // differ.
            if (o == null) return "\0";
            if (o is string s) return s;
            // The round-trip form keeps two floats that differ only in the last bit apart.
            if (o is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (o is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            // The invariant culture keeps keys independent of the player's locale, for example a
            // decimal comma.
            if (o is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return o.ToString();
        }

        private static bool LowGarbage =>
            BelriNiaPlugin.CacheLowGarbage != null && BelriNiaPlugin.CacheLowGarbage.Value;

        private static byte[] RentRead(int bytes)
        {
            // Buffers above 4 MB are never kept. Smaller requests get at least 64 KB, so small
            // reads do not regrow it again and again.
            if (bytes > KeepBufferBytes) return new byte[bytes];
            if (s_readBuffer == null || s_readBuffer.Length < bytes)
                s_readBuffer = new byte[Math.Max(bytes, 65536)];
            return s_readBuffer;
        }

        private static void Put32(int at, uint v)
        {
            // Little-endian layout, the same as BitConverter gives on little-endian machines. Both
            // header paths and the reader must agree.
            s_header[at] = (byte)v;
            s_header[at + 1] = (byte)(v >> 8);
            s_header[at + 2] = (byte)(v >> 16);
            s_header[at + 3] = (byte)(v >> 24);
        }

        private static byte[] ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                byte[] raw;
                int length;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                           FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    if (fs.Length < 16L || fs.Length > int.MaxValue)
                    {
                        Bad(path, "size");
                        return null;
                    }
                    length = (int)fs.Length;
                    // The rented buffer is reused by this thread's next read. That is fine here
                    // because raw is not kept: the result is always a fresh array.
                    raw = LowGarbage ? RentRead(length) : new byte[length];
                    int got = 0;
                    while (got < length)
                    {
                        int n = fs.Read(raw, got, length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got != length)
                    {
                        Bad(path, "short read");
                        return null;
                    }
                }
                if (BitConverter.ToUInt32(raw, 0) != FileMagic)
                {
                    Bad(path, "magic");
                    return null;
                }
                int size = BitConverter.ToInt32(raw, 4);
                uint crc = BitConverter.ToUInt32(raw, 8);
                int packed = BitConverter.ToInt32(raw, 12);
                // Deflate cannot expand data by more than about 1032 to 1, so a larger stated size
                // marks a damaged header. It is checked before allocating size bytes. Example:
                // packed 100 allows at most 103,200 raw bytes. The file must also be exactly 16
                // header bytes plus packed, so truncated or padded files fail here.
                if (size < 0 || packed < 0 || 16L + packed != length || size > packed * 1032L)
                {
                    Bad(path, "lengths");
                    return null;
                }
                var result = new byte[size];
                using (var ms = new MemoryStream(raw, 16, packed, false))
                using (var inflate = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    int got = 0;
                    while (got < size)
                    {
                        int n = inflate.Read(result, got, size - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got != size)
                    {
                        Bad(path, "inflate");
                        return null;
                    }
                }
                // The CRC covers the inflated bytes, so it catches damage that still inflates to
                // the right length.
                if (Crc32(result) != crc)
                {
                    Bad(path, "crc");
                    return null;
                }
                return result;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (Exception e)
            {
                Bad(path, e.GetType().Name);
                return null;
            }
        }

        private static void SayBadSession()
        {
            string message;
            lock (s_lock)
            {
                if (s_badSession.Count == 0) return;
                int total = 0;
                var reasons = new List<string>();
                foreach (KeyValuePair<string, int> kv in s_badSession)
                {
                    total += kv.Value;
                    reasons.Add(kv.Key + " " + kv.Value);
                }
                s_badSession.Clear();
                message = string.Format("[FarCache] {0} far view cache file(s) could not be read this session and were removed ({1}). ",
                              total, string.Join(", ", reasons.ToArray())) +
                          "This is harmless (it can follow a crash or a full disk): each one is rebuilt the next time it is needed.";
            }
            EasyBakeLog.Info(message);
        }

        private static void Bad(string path, string why)
        {
            Interlocked.Increment(ref s_bad);
            lock (s_lock)
            {
                s_badSession.TryGetValue(why ?? "?", out int n);
                s_badSession[why ?? "?"] = n + 1;
            }
            EasyBakeLog.Debug("[FarCache] bad entry " + Path.GetFileName(Path.GetDirectoryName(path)) + "/" +
                              Path.GetFileName(path) + " (" + why + "): treated as a miss and removed");
            Queue(() => { Delete(path, "bad"); return null; });
        }

        private static void WriteFile(FarCacheScope scope, string path, byte[] data)
        {
            try
            {
                lock (s_lock)
                {
                    // A newer write or a Forget replaced this one in the meantime.
                    if (!s_pending.TryGetValue(path, out byte[] current) || current != data) return;
                }
                string dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                bool lowGarbage = LowGarbage;
                MemoryStream buffer = lowGarbage
                    ? s_compressBuffer ?? (s_compressBuffer = new MemoryStream(65536))
                    : new MemoryStream();
                buffer.SetLength(0L);
                // leaveOpen keeps the buffer alive when the deflate stream is disposed. Disposal
                // must happen before the buffer is read, because it flushes the final block.
                using (var deflate = new DeflateStream(buffer, CompressionMode.Compress, true))
                {
                    deflate.Write(data, 0, data.Length);
                }
                // GetBuffer returns the internal array, which can be longer than the data, so the
                // length always comes from buffer.Length.
                byte[] packed = lowGarbage ? buffer.GetBuffer() : buffer.ToArray();
                int packedLength = (int)buffer.Length;
                // The entry is written to a side file and then moved over the real name, so a
                // reader never sees a half-written entry. After a crash only a ".fc.tmp" file is
                // left. That name does not end in ".fc", so it is not listed or counted, and
                // RemoveTree removes it.
                string tmp = path + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    if (lowGarbage)
                    {
                        Put32(0, FileMagic);
                        Put32(4, (uint)data.Length);
                        Put32(8, Crc32(data));
                        Put32(12, (uint)packedLength);
                        fs.Write(s_header, 0, 16);
                    }
                    else
                    {
                        fs.Write(BitConverter.GetBytes(FileMagic), 0, 4);
                        fs.Write(BitConverter.GetBytes(data.Length), 0, 4);
                        fs.Write(BitConverter.GetBytes(Crc32(data)), 0, 4);
                        fs.Write(BitConverter.GetBytes(packedLength), 0, 4);
                    }
                    fs.Write(packed, 0, packedLength);
                }
                // A buffer that grew past 4 MB for one large entry is dropped so it is not held
                // for the rest of the process.
                if (lowGarbage && buffer.Capacity > KeepBufferBytes) s_compressBuffer = null;
                long oldBytes = File.Exists(path) ? new FileInfo(path).Length : 0L;
                // File.Replace needs an existing destination and File.Move needs a missing one, so
                // the two cases must stay apart.
                if (oldBytes > 0L) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                long newBytes = 16L + packedLength;
                lock (s_lock)
                {
                    // The entry is removed only if it is still the same array, so a newer Write
                    // queued meanwhile stays served from memory until its own job runs.
                    if (s_pending.TryGetValue(path, out byte[] current) && current == data) s_pending.Remove(path);
                    if (s_dirBytes.TryGetValue(dir, out long b)) s_dirBytes[dir] = b - oldBytes + newBytes;
                }
                AddScopeBytes(path, newBytes - oldBytes);
                MarkLive(path);
                Interlocked.Increment(ref s_writes);
                Interlocked.Add(ref s_bytesWritten, newBytes);
                Evict(scope);
            }
            catch (Exception e)
            {
                lock (s_lock)
                {
                    if (s_pending.TryGetValue(path, out byte[] current) && current == data) s_pending.Remove(path);
                }
                EasyBakeLog.Debug("[FarCache] write " + Path.GetFileName(path) + " failed (" + e.GetType().Name +
                                  ": " + e.Message + "): the caller rebuilds next time");
            }
        }

        internal static void Delete(string path, string why)
        {
            try
            {
                // The size is taken before deleting so both totals can be lowered.
                if (!File.Exists(path)) return;
                long bytes = new FileInfo(path).Length;
                File.Delete(path);
                string dir = Path.GetDirectoryName(path);
                lock (s_lock)
                {
                    // The clamp keeps the bucket total from going negative.
                    if (s_dirBytes.TryGetValue(dir, out long b)) s_dirBytes[dir] = Math.Max(0L, b - bytes);
                }
                AddScopeBytes(path, -bytes);
            }
            catch (Exception e)
            {
                EasyBakeLog.Debug("[FarCache] could not remove " + Path.GetFileName(path) + " (" + why + "): " + e.Message);
            }
        }

        /// <summary>Moves a file's last-use stamp (its write time) to now, at most once per hour.</summary>
        private static void Touch(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // The write time serves as the LRU stamp. Moving it at most hourly limits metadata
                // writes, so LRU order is only accurate to about an hour.
                if (info.Exists && (DateTime.UtcNow - info.LastWriteTimeUtc).TotalHours >= 1d)
                    info.LastWriteTimeUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }

        internal static long Count(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return 0L;
                long total = 0L;
                // All subfolders are counted, while Evict lists one level. Only ".fc" files are
                // counted, never side files.
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*" + Ext, SearchOption.AllDirectories))
                    total += f.Length;
                return total;
            }
            catch
            {
                return 0L;
            }
        }

        private static void AddScopeBytes(string path, long delta)
        {
            string worldDir = s_worldDir;
            string setDir = s_setDir;
            string keepDir = s_keepDir;
            string sep = Path.DirectorySeparatorChar.ToString();
            // The world check comes first, so a path counts toward one total only.
            bool inWorld = worldDir != null && path.StartsWith(worldDir, StringComparison.OrdinalIgnoreCase);
            bool inShared = !inWorld &&
                            ((setDir != null && path.StartsWith(setDir + sep, StringComparison.OrdinalIgnoreCase)) ||
                             (keepDir != null && path.StartsWith(keepDir + sep, StringComparison.OrdinalIgnoreCase)));
            lock (s_lock)
            {
                // A total of -1 is unknown and is not adjusted; the next eviction measures it.
                if (inWorld && s_worldBytes >= 0L)
                {
                    s_worldBytes += delta;
                    return;
                }
                if (inShared && s_globalBytes >= 0L) s_globalBytes += delta;
            }
        }

        /// <summary>Keeps a scope under its cap: removes the least recently used files (the kept other set
        /// first) down to 90 % of the cap, never a file in use this session.</summary>
        private static void Evict(FarCacheScope scope)
        {
            bool world = scope == FarCacheScope.World;
            string dir = world ? s_worldDir : s_setDir;
            if (dir == null || !Directory.Exists(dir)) return;
            long cap = world ? WorldCapBytes : GlobalCapBytes;
            long known, relistAt;
            lock (s_lock) known = world ? s_worldBytes : s_globalBytes;
            // The running total avoids listing the folder on every write while it is known to be
            // under the cap.
            if (known >= 0L && known <= cap) return;
            lock (s_lock) relistAt = world ? s_worldRelistAt : s_globalRelistAt;
            // After a pass that could not reach the target because files were in use, listing is
            // skipped until the running total passes the value set below. This stops every later
            // write from listing the folder again. A known total of -1 always lists.
            if (known >= 0L && known < relistAt) return;

            Interlocked.Increment(ref s_evictLists);
            var files = new List<FileInfo>();
            long total = 0L;
            // Only files inside bucket folders are listed, one level deep, matching the layout
            // DirFor creates.
            foreach (DirectoryInfo bucket in new DirectoryInfo(dir).GetDirectories())
            {
                foreach (FileInfo f in bucket.GetFiles("*" + Ext))
                {
                    files.Add(f);
                    total += f.Length;
                }
            }
            string keepDir = scope == FarCacheScope.Shared ? s_keepDir : null;
            var kept = new List<FileInfo>();
            if (keepDir != null && Directory.Exists(keepDir))
            {
                foreach (DirectoryInfo bucket in new DirectoryInfo(keepDir).GetDirectories())
                {
                    foreach (FileInfo f in bucket.GetFiles("*" + Ext))
                    {
                        kept.Add(f);
                        total += f.Length;
                    }
                }
            }
            lock (s_lock)
            {
                // The measured total replaces the running one, which corrects any drift.
                if (world) s_worldBytes = total;
                else s_globalBytes = total;
            }
            if (total <= cap) return;

            files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            kept.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            int keptCount = kept.Count;
            // Files of the kept other set go first in the order, so all of them are removed before
            // any file of the current set, whatever their age.
            kept.AddRange(files);
            files = kept;

            // Removal stops at 90 % of the cap, not at the cap, so the next few writes do not
            // trigger another listing. Example: cap 512 MB gives a target of 460.8 MB.
            long target = cap * 9L / 10L;
            int removed = 0;
            long removedBytes = 0L;
            var byBucket = new Dictionary<string, int>();
            for (int i = 0; i < files.Count; i++)
            {
                FileInfo f = files[i];
                if (total - removedBytes <= target) break;
                // Files read or written this session are never removed, so the loop may end with
                // the total still above the target.
                if (IsLive(f.FullName)) continue;
                removedBytes += f.Length;
                Delete(f.FullName, "cap");
                removed++;
                string name = f.Directory != null ? f.Directory.Name : "?";
                if (i < keptCount) name = "kept other set " + name;
                byBucket.TryGetValue(name, out int n);
                byBucket[name] = n + 1;
            }

            // The next listing waits until the total has grown by a tenth of the cap. Example: cap
            // 256 MB, 300 MB left in use gives 325.6 MB. If the target was reached, 0 means list
            // whenever the cap is exceeded.
            long nextRelist = total - removedBytes > target ? total - removedBytes + cap / 10L : 0L;
            lock (s_lock)
            {
                if (world) s_worldRelistAt = nextRelist;
                else s_globalRelistAt = nextRelist;
            }

            if (total - removedBytes > target)
            {
                long liveBytes = 0L;
                foreach (FileInfo f in files)
                {
                    if (IsLive(f.FullName)) liveBytes += f.Length;
                }
                bool said;
                lock (s_lock)
                {
                    // The flag is set on the first pass that ends over the target, so this line
                    // appears at most once per scope per process.
                    said = world ? s_saidLiveOverWorld : s_saidLiveOverGlobal;
                    if (world) s_saidLiveOverWorld = true;
                    else s_saidLiveOverGlobal = true;
                }
                if (!said && liveBytes > target)
                {
                    EasyBakeLog.Info(string.Format("[FarCache] the far data in use this session ({0}) is {1} MB, over the ",
                                         world ? "this world" : "shared, this mod set", liveBytes >> 20) +
                                     string.Format("{0} MB limit: none of it is removed while it is in use. [10 - Far View Disk Cache] {1} keeps it all on disk next time too.",
                                         cap >> 20, world ? "Max MB per world" : "Max MB shared"));
                }
            }

            Interlocked.Add(ref s_evicted, removed);
            if (removed == 0) return;
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in byBucket)
                parts.Add(kv.Key + " " + kv.Value);
            EasyBakeLog.Info(string.Format("[FarCache] the {0} reached its {1} MB limit ({2} MB): ",
                                 world ? "far view cache of this world" : "shared far view cache (far building meshes and impostors)",
                                 cap >> 20, total >> 20) +
                             string.Format("removed its {0} least recently used file(s), {1} MB ({2}). This is normal: each one is rebuilt the next time it is needed. ",
                                 removed, removedBytes >> 20, string.Join(", ", parts.ToArray())) +
                             "[10 - Far View Disk Cache] " + (world ? "Max MB per world" : "Max MB shared") + " keeps more.");
        }

        /// <summary>
        /// Case is folded, matching the OrdinalIgnoreCase path comparisons elsewhere. A hash
        /// collision can only keep an extra file from eviction.
        /// </summary>
        private static ulong PathHash(string path)
        {
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < path.Length; i++)
            {
                h ^= char.ToUpperInvariant(path[i]);
                h *= 1099511628211UL;
            }
            return h;
        }

        private static void MarkLive(string path)
        {
            ulong h = PathHash(path);
            lock (s_lock) s_live.Add(h);
        }

        private static bool IsLive(string path)
        {
            ulong h = PathHash(path);
            lock (s_lock) return s_live.Contains(h);
        }

        /// <summary>Once per session: removes the folders of other shared sets (keeping only the most recently
        /// used one, which the shared cap removes first) and legacy bucket folders from the cache root. Links
        /// and files that are not cache entries are left alone. Returns a line for the log ("" for nothing).</summary>
        internal static string RemoveOtherSets()
        {
            if (Interlocked.Exchange(ref s_setsSwept, 1) != 0) return "";
            string current = SetName;
            if (current == null) return "";
            try
            {
                // Old sets are swept only when the root ends in BelriNia/Far, so a
                // misconfigured path never has its neighbours deleted.
                string root = Path.GetFullPath(Root).TrimEnd('\\', '/');
                string tail = Path.Combine("BelriNia", "Far");
                string sep = Path.DirectorySeparatorChar.ToString();
                if (!root.EndsWith(sep + tail, StringComparison.OrdinalIgnoreCase))
                    return "old sets not checked (cache folder " + root + " is not ...\\" + tail + ")";
                var rootInfo = new DirectoryInfo(root);
                if (!rootInfo.Exists) return "";
                if ((rootInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                    return "old sets not checked (the cache folder is a link)";
                try
                {
                    var mine = new DirectoryInfo(Path.Combine(root, current));
                    if (!mine.Exists) mine.Create();
                    // Stamping the current set folder makes it the newest one when a later session
                    // uses another set.
                    mine.LastWriteTimeUtc = DateTime.UtcNow;
                }
                catch
                {
                }

                var sets = new List<DirectoryInfo>();
                var legacy = new List<DirectoryInfo>();
                int removedFolders = 0, removedFiles = 0, keptItems = 0;
                long removedBytes = 0L;
                foreach (DirectoryInfo sub in rootInfo.GetDirectories())
                {
                    string name = sub.Name;
                    if (string.Equals(name, current, StringComparison.OrdinalIgnoreCase)) continue;
                    bool isSet = IsSetName(name);
                    bool isLegacy = Array.IndexOf(LegacySharedBuckets, name) >= 0;
                    // Only folders with a set name or a legacy bucket name are touched. Anything
                    // else in the root is ignored.
                    if (!isSet && !isLegacy) continue;
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) keptItems++;
                    else if (isSet) sets.Add(sub);
                    else legacy.Add(sub);
                }

                DirectoryInfo newest = null;
                foreach (DirectoryInfo set in sets)
                {
                    // "Most recently used" means the latest folder write time. The stamp above
                    // moves it.
                    if (newest == null || set.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = set;
                }
                foreach (DirectoryInfo set in sets)
                {
                    if (set == newest) continue;
                    // Depth 1 for a set (set, then bucket folders, then files). Legacy buckets
                    // hold files directly, so their depth is 0.
                    if (RemoveTree(set, root + sep, 1, ref removedFiles, ref removedBytes, ref keptItems))
                        removedFolders++;
                }
                foreach (DirectoryInfo old in legacy)
                {
                    if (RemoveTree(old, root + sep, 0, ref removedFiles, ref removedBytes, ref keptItems))
                        removedFolders++;
                }

                string keptNote = "";
                if (newest != null)
                {
                    long keptBytes = Count(newest.FullName);
                    // The shared total is reset so the next eviction measures again, now including
                    // the kept set.
                    s_keepDir = newest.FullName;
                    lock (s_lock)
                    {
                        s_globalBytes = -1L;
                        s_globalRelistAt = 0L;
                    }
                    keptNote = string.Format("kept the most recently used other set {0} ({1} MB, last used {2:yyyy-MM-dd HH:mm}; the shared cap removes it first)",
                        newest.Name, keptBytes >> 20, newest.LastWriteTimeUtc.ToLocalTime());
                }

                if (removedFolders == 0 && removedFiles == 0)
                {
                    if (keptNote.Length > 0)
                        return keptNote + (keptItems > 0
                            ? string.Format("; {0} old shared item(s) left (links or not ours)", keptItems)
                            : "");
                    return keptItems > 0
                        ? string.Format("{0} old shared item(s) left (links or not ours)", keptItems)
                        : "";
                }
                return string.Format("removed {0} older shared far set folder(s), {1} file(s), {2} MB (made for other mod or game versions, never read again; this set is {3})",
                           removedFolders, removedFiles, removedBytes >> 20, current) +
                       (keptNote.Length > 0 ? "; " + keptNote : "") +
                       (keptItems > 0 ? string.Format("; {0} item(s) left (links or not ours)", keptItems) : "");
            }
            catch (Exception e)
            {
                return "old sets not removed: " + e.Message;
            }
        }

        private static bool IsSetName(string name)
        {
            // Only lowercase hex is accepted, matching the "x16" form that Key returns.
            if (name.Length != SetPrefix.Length + 16 || !name.StartsWith(SetPrefix, StringComparison.Ordinal))
                return false;
            for (int i = SetPrefix.Length; i < name.Length; i++)
            {
                char c = name[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>Deletes the cache files of a folder tree (down to depthLeft sub levels) and the folder once
        /// it is empty. Links, foreign files and anything outside rootPrefix are counted as kept.</summary>
        private static bool RemoveTree(DirectoryInfo dir, string rootPrefix, int depthLeft, ref int files,
            ref long bytes, ref int kept)
        {
            // rootPrefix ends in a separator, so a sibling such as "Far2" does not match the root.
            if (!dir.FullName.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) ||
                (dir.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                kept++;
                return false;
            }
            foreach (DirectoryInfo sub in dir.GetDirectories())
            {
                if (depthLeft > 0) RemoveTree(sub, rootPrefix, depthLeft - 1, ref files, ref bytes, ref kept);
                else kept++;
            }
            foreach (FileInfo f in dir.GetFiles())
            {
                // Only entry files and their side files are deleted. Anything else keeps the
                // folder in place.
                bool ours = f.Name.EndsWith(Ext, StringComparison.OrdinalIgnoreCase) ||
                            f.Name.EndsWith(".fc.tmp", StringComparison.OrdinalIgnoreCase);
                if (!ours || (f.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    !f.FullName.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    kept++;
                    continue;
                }
                try
                {
                    long length = f.Length;
                    f.Delete();
                    files++;
                    bytes += length;
                }
                catch
                {
                    kept++;
                }
            }
            try
            {
                if (dir.GetFileSystemInfos().Length == 0)
                {
                    // A non-recursive delete, only once the folder is empty, so nothing left above
                    // is removed with it.
                    dir.Delete(false);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>Debug stats line every 30 s while the cache was used.</summary>
        private static void StatsTick()
        {
            // Unscaled time, so pausing or time scale does not change the 30 s period.
            if (Time.unscaledTime < s_nextStats) return;
            s_nextStats = Time.unscaledTime + 30f;
            // Counters are reset every period even with debug logging off, so they never build up.
            long reads = Interlocked.Exchange(ref s_reads, 0L);
            long hits = Interlocked.Exchange(ref s_hits, 0L);
            long writes = Interlocked.Exchange(ref s_writes, 0L);
            long bytesWritten = Interlocked.Exchange(ref s_bytesWritten, 0L);
            long bytesRead = Interlocked.Exchange(ref s_bytesRead, 0L);
            long evicted = Interlocked.Exchange(ref s_evicted, 0L);
            long bad = Interlocked.Exchange(ref s_bad, 0L);
            long workerTicks = Interlocked.Exchange(ref s_workerTicks, 0L);
            long worstRead = Interlocked.Exchange(ref s_worstReadTicks, 0L);
            long skipped = Interlocked.Exchange(ref s_skippedUnchanged, 0L);
            long evictLists = Interlocked.Exchange(ref s_evictLists, 0L);
            if (reads == 0L && writes == 0L && evicted == 0L && bad == 0L && skipped == 0L) return;
            if (!EasyBakeLog.DebugOn()) return;
            // Converts ticks to ms. Example: a frequency of 10,000,000 gives 0.0001 ms per tick.
            double ms = 1000d / Stopwatch.Frequency;
            EasyBakeLog.Debug(string.Format("[FarCache] last 30 s: {0} read(s), {1} hit(s), {2} miss(es), {3} KB read (worst {4:0.0} ms); ",
                                  reads, hits, reads - hits, bytesRead >> 10, worstRead * ms) +
                              string.Format("{0} write(s), {1} KB; worker {2:0} ms; {3} evicted, {4} bad; {5} save(s) skipped, unchanged; {6} folder listing(s) for the caps",
                                  writes, bytesWritten >> 10, workerTicks * ms, evicted, bad, skipped, evictLists));
        }

        internal static uint Crc32(byte[] data)
        {
            return Crc32(data, data.Length);
        }

        internal static uint Crc32(byte[] data, int count)
        {
            // Two threads may both build the table. Both build identical tables and either may be
            // kept.
            uint[] table = s_crcTable;
            if (table == null)
            {
                table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[i] = c;
                }
                s_crcTable = table;
            }
            // Starting from all ones and inverting at the end makes leading zero bytes change the
            // result.
            uint crc = uint.MaxValue;
            for (int i = 0; i < count; i++)
                crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        // One global lock for the cache's shared state.
        private static readonly object s_lock = new object();
        // Entries not yet on disk, by file path: a write in flight is served from here; removed once the file
        // is written or the write failed.
        private static readonly Dictionary<string, byte[]> s_pending = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Measured folder sizes per bucket, kept up to date by writes and deletes.
        private static readonly Dictionary<string, long> s_dirBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // World total and shared-folder total: -1 until the eviction measures them; writes and deletes
        // adjust them afterwards.
        private static long s_worldBytes = -1;
        private static long s_globalBytes = -1;

        // Bucket folders of an older layout, removed from the cache root by RemoveOtherSets.
        private static readonly string[] LegacySharedBuckets = { "far-meshes", "impostor-atlas" };

        /// <summary>
        /// Like s_compressBuffer, this is shared, not per thread. WriteFile is only called from
        /// jobs queued on the cache worker.
        /// </summary>
        private static readonly byte[] s_header = new byte[16];
        // Files that could not be read this session, by reason; reported when the world closes.
        private static readonly Dictionary<string, int> s_badSession = new Dictionary<string, int>();

        internal sealed class Job
        {
            public Func<Action> Work;
        }

        internal sealed class Done
        {
            public Action Main;
        }
    }
}
