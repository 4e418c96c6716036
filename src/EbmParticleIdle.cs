/*
 * Pauses idle looping particle systems, frees the RAM copies of baked meshes once their zone's
 * cache file holds them, holds replaced graphics buffers back a few frames before freeing them,
 * and counts hide/show handoff frames. Each worker hangs a once-per-frame callback off the main
 * camera's pre-cull and keeps its own static lists and counters, logging a line every 30 s. The
 * bake-memory hook also pumps the buffer fence each frame, so delayed buffers are only freed on
 * time once EbmBakeMemRelease.Bind has run. EbmHandoffCensus's hook drives EbmShaderWarm.Frame
 * every main-camera frame, whether or not its own key is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using BelriNia.EasyBake.Indirect;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    // Looping particle systems on Automatic culling that are playing with no particles alive and
    // emission off are paused, and played again the frame they emit or show a particle. Systems
    // whose names FiresFixes also handles are left to it while its particle culling is live.
    internal static class EbmParticleIdle
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Caps the watched count (running plus paused) and also the size of the name set of
        /// objects with no systems.
        /// </summary>
        private const int MaxWatched = 8192;
        /// <summary>
        /// At most this many running systems are inspected per frame. With 300 running, one frame
        /// checks indices 0–127, the next 128–255, and the third 256–299 before wrapping to 0.
        /// </summary>
        private const int SlicePerFrame = 128;
        /// <summary>
        /// Systems watched and not paused by this class, walked round-robin by s_cursor. A system
        /// is in at most one of this list and s_paused.
        /// </summary>
        private static readonly List<ParticleSystem> s_running = new List<ParticleSystem>();
        private static readonly List<ParticleSystem> s_paused = new List<ParticleSystem>();
        /// <summary>
        /// Instance ids in either list. Consider uses it to keep a system from being added twice;
        /// Drop removes from it.
        /// </summary>
        private static readonly HashSet<int> s_known = new HashSet<int>(); // ids watched
        private static readonly List<ParticleSystem> s_scratch = new List<ParticleSystem>(16);
        /// <summary>
        /// Keyed by object name, not instance. Any later object with the same name is skipped
        /// without being searched.
        /// </summary>
        private static readonly HashSet<string> s_none = new HashSet<string>(); // objects that carry no systems, asked once
        // instance ids of watched systems whose names FiresFixes also handles
        private static readonly System.Collections.Generic.HashSet<int> s_ffNamed = new System.Collections.Generic.HashSet<int>();
        private static bool On { get { return Enabled != null && Enabled.Value; } }
        private static bool s_hooked;
        private static int s_cursor;
        private static int s_lastFrame = -1;
        /// <summary>
        /// Window counters, zeroed by Say every 30 s.
        /// </summary>
        private static int c_paused, c_resEmission, c_resParticles, c_resGame;
        private static int c_skipMode, c_skipFF, c_full, c_dropRecheck;
        private static long s_ticks;
        private static int s_frames;
        private static float s_nextSay;
        /// <summary>
        /// Getter of the other mod's ParticleCullingActive property, bound once by reflection. It
        /// stays null when that type or property is absent.
        /// </summary>
        private static Func<bool> s_ffActive;
        private static bool s_ffLooked;

        internal static void Bind(ConfigFile config)
        {
            Enabled = EbmConfigMove.Bind(config, "23 - Performance - World Objects", "ParticleIdlePause", true,
                "Looping particle effects on pieces and world objects that have no particles and are not emitting (nothing to draw) are paused, and resume the same frame they emit again (a fire lit or fuelled shows at once). No visible change. Off = the game updates them every frame.");
            // Turning the key off plays every system this class paused. Turning it on (next
            // handler) scans the objects already loaded, since Consider only sees objects passed
            // to it from then on.
            Enabled.SettingChanged += (_, __) => { if (!On) { ResumeAll("key off"); } };
            Enabled.SettingChanged += (_, __) => { if (On) { ConsiderLoaded(); } };
        }

        /// <summary>
        /// Adds the looping, Automatic-culling particle systems under go, inactive children
        /// included, to the running list. Non-looping systems are skipped without a counter. A
        /// system whose name is in FfHandles is skipped only while the other mod's culling is live;
        /// otherwise it is watched and its id noted in s_ffNamed, so it can be dropped later if
        /// that culling turns on.
        /// </summary>
        internal static void Consider(GameObject go)
        {
            if (!On || go == null || s_none.Contains(go.name)) { return; }
            // The pre-cull hook is attached lazily on the first object considered while on.
            Hook();
            go.GetComponentsInChildren(true, s_scratch);
            if (s_scratch.Count == 0)
            {
                if (s_none.Count < MaxWatched) { s_none.Add(go.name); }
                s_scratch.Clear();
                return;
            }
            // Read once per object rather than per system, so the reflection getter runs once per
            // call.
            bool ffLive = FfParticleActive();
            foreach (ParticleSystem ps in s_scratch)
            {
                // A null entry also counts toward c_full, the same as a system over the cap.
                if (ps == null || s_running.Count + s_paused.Count >= MaxWatched) { c_full++; continue; }
                ParticleSystem.MainModule main = ps.main;
                if (!main.loop) { continue; }
                if (main.cullingMode != ParticleSystemCullingMode.Automatic) { c_skipMode++; continue; }
                bool ffName = FfHandles(ps.gameObject.name);
                if (ffLive && ffName) { c_skipFF++; continue; }
                int id = ps.GetInstanceID();
                if (s_known.Add(id))
                {
                    s_running.Add(ps);
                    if (ffName) { s_ffNamed.Add(id); }
                }
            }
            s_scratch.Clear();
        }

        private static void ConsiderLoaded()
        {
            // Walks the table twice: first to count non-null views for the log line, then to
            // consider each one.
            Dictionary<ZDO, ZNetView> instances = ZoneTracker.SceneInstances();
            if (instances == null) { return; }
            int before = s_running.Count + s_paused.Count;
            int walked = 0;
            // Say zeroes these counters every 30 s, so the log reports this scan's share as the
            // difference from these starting values.
            int skipMode0 = c_skipMode, skipFF0 = c_skipFF, full0 = c_full;
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                if (kv.Value != null) { walked++; }
            }
            foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
            {
                if (kv.Value != null) { Consider(kv.Value.gameObject); }
            }
            int acted = s_running.Count + s_paused.Count - before;
            EasyBakeLog.Info(string.Format("[Particles] idle pause turned on: walked {0} loaded object(s); looping systems: acted on {1} (watched now), skipped {2} not on Automatic culling (IdleGates or another mod owns them), {3} FiresFixes', {4} over the cap; {5} watched in all{6}",
                walked, acted, c_skipMode - skipMode0, c_skipFF - skipFF0, c_full - full0, s_running.Count + s_paused.Count, acted == 0 ? "; no targets in this scene" : ""));
        }

        private static void Hook()
        {
            if (s_hooked) { return; }
            s_hooked = true;
            Camera.onPreCull += OnPreCull;
        }

        private static void OnPreCull(Camera cam)
        {
            // onPreCull fires for every camera. This gate lets only the main camera's first call
            // in each frame through, and it records the frame even when the key is off.
            if (Time.frameCount == s_lastFrame || cam == null || cam != Utils.GetMainCamera()) { return; }
            s_lastFrame = Time.frameCount;
            if (!On) { return; }
            long start = Stopwatch.GetTimestamp();
            try
            {
                // The paused list is checked in full every frame, so a system resumes in the same
                // frame it emits or shows a particle. It is walked backwards because Move and Drop
                // swap the last entry into slot i, and that entry has already been checked.
                for (int i = s_paused.Count - 1; i >= 0; i--)
                {
                    ParticleSystem ps = s_paused[i];
                    if (ps == null) { Drop(s_paused, i, ps); continue; }
                    if (NotOurs(ps))
                    {
                        // Only a system this class still holds paused is played before it is let
                        // go.
                        if (ps.isPaused) { ps.Play(false); }
                        c_dropRecheck++;
                        Drop(s_paused, i, ps);
                        continue;
                    }
                    // Something else played or stopped it, so it goes back to running untouched.
                    if (!ps.isPaused) { c_resGame++; Move(s_paused, i, s_running); continue; }
                    bool emitting = ps.emission.enabled;
                    bool alive = ps.particleCount > 0;
                    if (emitting || alive)
                    {
                        // Play(false) resumes this system only, not its children. The children are
                        // watched as systems of their own.
                        ps.Play(false);
                        if (emitting) { c_resEmission++; } else { c_resParticles++; }
                        Move(s_paused, i, s_running);
                    }
                }
                int slice = Mathf.Min(SlicePerFrame, s_running.Count);
                for (int n = 0; n < slice && s_running.Count > 0; n++)
                {
                    // Wraps the cursor when it ran off the end, or when swap-removals shrank the
                    // list under it.
                    if (s_cursor >= s_running.Count) { s_cursor = 0; }
                    ParticleSystem ps = s_running[s_cursor];
                    // Drop and Move put the last entry into s_cursor, so the cursor is not
                    // advanced and that entry is checked next.
                    if (ps == null) { Drop(s_running, s_cursor, ps); continue; }
                    if (NotOurs(ps)) { c_dropRecheck++; Drop(s_running, s_cursor, ps); continue; }
                    // Pauses only a system that is playing, not yet paused, has no live particles,
                    // has emission off and is active in the hierarchy. A stopped or inactive
                    // system is left to the game.
                    if (ps.isPlaying && !ps.isPaused && ps.particleCount == 0
                        && !ps.emission.enabled && ps.gameObject.activeInHierarchy)
                    {
                        ps.Pause(false);
                        c_paused++;
                        Move(s_running, s_cursor, s_paused);
                        continue;
                    }
                    s_cursor++;
                }
            }
            catch (Exception e)
            {
                // Any exception plays everything back and turns the key off. The SettingChanged
                // handler then runs ResumeAll once more on the now-empty paused list.
                EasyBakeLog.Debug("[Particles] idle pause pass threw (resuming all): " + e.Message);
                ResumeAll("fault");
                Enabled.Value = false;
            }
            finally
            {
                // The finally block runs on the fault path too, so time and frames are counted for
                // every pass that got past the gate.
                s_ticks += Stopwatch.GetTimestamp() - start;
                s_frames++;
                Say();
            }
        }

        /// <summary>
        /// Swap-remove: this runs in O(1), but it changes the order of from. Callers rely on the
        /// entry at index i being replaced by the former last one.
        /// </summary>
        private static void Move(List<ParticleSystem> from, int i, List<ParticleSystem> to)
        {
            ParticleSystem ps = from[i];
            from[i] = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            to.Add(ps);
        }

        /// <summary>
        /// Removes the entry and forgets its id, so Consider can add the system again later.
        /// </summary>
        private static void Drop(List<ParticleSystem> from, int i, ParticleSystem ps)
        {
            ParticleSystem held = from[i];
            // The cast skips Unity's overloaded null check. A destroyed system, which == reports
            // as null, still has its id cleared from both sets.
            if ((object)held != null)
            {
                int id = held.GetInstanceID();
                s_known.Remove(id);
                s_ffNamed.Remove(id);
            }
            from[i] = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
        }

        /// <summary>
        /// A watched system is let go when its culling mode has left Automatic since it was added,
        /// or when it carries a name the other mod handles and that mod's culling is now live.
        /// </summary>
        private static bool NotOurs(ParticleSystem ps)
        {
            if (ps.main.cullingMode != ParticleSystemCullingMode.Automatic) { return true; }
            // The Count check avoids the reflection getter when no such system is watched.
            return s_ffNamed.Count > 0 && s_ffNamed.Contains(ps.GetInstanceID()) && FfParticleActive();
        }

        private static void ResumeAll(string why)
        {
            int resumed = 0;
            // Systems that are null or no longer paused are moved to running without a Play. The
            // running loop later drops the nulls.
            foreach (ParticleSystem ps in s_paused)
            {
                if (ps != null && ps.isPaused) { ps.Play(false); resumed++; }
            }
            s_running.AddRange(s_paused);
            s_paused.Clear();
            if (resumed > 0)
            {
                EasyBakeLog.Info(string.Format("[Particles] idle pause: {0} paused system(s) resumed ({1})", resumed, why));
            }
        }

        /// <summary>
        /// Called once per passed frame. The first call only schedules the next report, since
        /// s_nextSay starts at 0. Each later one logs when debug is on, then zeroes every window
        /// counter whether or not it logged.
        /// </summary>
        private static void Say()
        {
            float now = Time.unscaledTime;
            if (now < s_nextSay) { return; }
            if (s_nextSay > 0f && EasyBakeLog.DebugOn())
            {
                // Converts stopwatch ticks to milliseconds and averages them over the frames in
                // the window. For example, 3,000,000 ticks at a frequency of 10,000,000 over 1,500
                // frames gives 300 ms / 1,500 = 0.200 ms per frame.
                double msPerFrame = s_frames > 0 ? s_ticks * 1000d / Stopwatch.Frequency / s_frames : 0d;
                EasyBakeLog.Debug(string.Format("[Particles] idle pause 30 s: watching {0} looping system(s), paused now {1}; this window paused {2}, resumed {3} (emission on) + {4} (a particle appeared) + {5} (the game played or stopped it); ",
                        s_running.Count + s_paused.Count, s_paused.Count, c_paused, c_resEmission, c_resParticles, c_resGame)
                    + string.Format("not watched: culling mode not Automatic {0}, FiresFixes' own {1} (FF culling {2}), over the {3} cap {4}; dropped on re-check (culling mode changed or FF took it) {5}; {6:0.000} ms/frame",
                        c_skipMode, c_skipFF, FfParticleActive() ? "live" : "not live", MaxWatched, c_full, c_dropRecheck, msPerFrame));
            }
            s_nextSay = now + 30f;
            c_paused = c_resEmission = c_resParticles = c_resGame = 0;
            c_skipMode = c_skipFF = c_full = c_dropRecheck = 0;
            s_ticks = 0L;
            s_frames = 0;
        }

        private static bool FfParticleActive()
        {
            if (!s_ffLooked)
            {
                // Set before the lookup, so a missing type or a failed bind is not retried. The
                // property is then read as false for the rest of the session.
                s_ffLooked = true;
                try
                {
                    Type api = null;
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Takes the first loaded assembly that defines the type.
                        if ((api = asm.GetType("FiresFixes.Api.FixesApi", false)) != null) { break; }
                    }
                    PropertyInfo prop = api?.GetProperty("ParticleCullingActive", BindingFlags.Static | BindingFlags.Public);
                    if (prop != null && prop.PropertyType == typeof(bool))
                    {
                        // Binds the static getter directly, so later reads avoid reflection
                        // invoke.
                        s_ffActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), prop.GetGetMethod());
                    }
                }
                catch
                {
                    s_ffActive = null;
                }
            }
            try
            {
                return s_ffActive != null && s_ffActive();
            }
            catch
            {
                // A getter that throws is treated as culling not live.
                return false;
            }
        }

        /// <summary>
        /// Exact GameObject names, compared case-sensitively; any other name returns false.
        /// </summary>
        private static bool FfHandles(string name)
        {
            switch (name)
            {
                case "flare":
                case "flames":
                case "embers":
                case "flames (1)":
                case "low_flames":
                case "sparcs (1)":
                case "smoke (1)":
                    return true;
                default:
                    return false;
            }
        }
    }

    internal static class EbmBakeMemRelease
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> IdleSeconds;
        /// <summary>
        /// Realtime of the next allowed sweep. Sweeps run at most every 5 s.
        /// </summary>
        private static float s_nextSweep;
        private static float s_nextSay;
        private static bool s_hooked;
        private static int s_lastFrame = -1;
        private static int w_released, w_rereads, w_failed;
        private static long w_bytes, t_bytes;
        private static double w_rereadMs;
        private static int t_released;
        /// <summary>
        /// Instance ids of meshes whose CPU copy this class freed. AnyReleased checks it to tell
        /// whether a bake needs meshes read back before saving.
        /// </summary>
        private static readonly HashSet<int> s_released = new HashSet<int>();
        /// <summary>
        /// Per zone, the realtime of the first sweep that found the zone eligible. The release
        /// waits a further IdleSeconds from that moment.
        /// </summary>
        private static readonly Dictionary<Vector2s, float> s_eligibleSince = new Dictionary<Vector2s, float>();
        /// <summary>
        /// Scratch set. It starts as every tracked zone, and each zone still reported by the walk
        /// is removed from it. Whatever is left is a zone no longer baked, and its entry is
        /// dropped.
        /// </summary>
        private static readonly HashSet<Vector2s> s_gone = new HashSet<Vector2s>();
        private static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static void Bind(ConfigFile config)
        {
            Enabled = EbmConfigMove.Bind(config, "26 - Performance - Bakes And Cache", "ReleaseBakedCpuCopies", true,
                "Baked building meshes keep a second copy in RAM after they are sent to the graphics card. With this on, that copy is freed once the zone's cache file holds the same mesh and nothing changed for a while; if the zone is saved again later, the mesh is read back from that file. Nothing on screen changes. Saves RAM.");
            IdleSeconds = EbmConfigMove.Bind(config, "26 - Performance - Bakes And Cache", "ReleaseIdleSeconds", 30f,
                new ConfigDescription("With ReleaseBakedCpuCopies on: seconds a zone must stay saved and unchanged before its meshes' RAM copies are freed.",
                    new AcceptableValueRange<float>(5f, 600f)));
            // Hooked at bind time, not on first use, because this callback also pumps
            // GpuReleaseFence every frame.
            Hook();
        }

        private static void Hook()
        {
            if (s_hooked) { return; }
            s_hooked = true;
            Camera.onPreCull += OnPreCull;
        }

        private static void OnPreCull(Camera cam)
        {
            if (Time.frameCount == s_lastFrame || cam == null || cam != Utils.GetMainCamera()) { return; }
            s_lastFrame = Time.frameCount;
            // Pumped before the key check, so deferred buffers are freed even with this feature
            // off.
            GpuReleaseFence.Pump();
            float now = Time.realtimeSinceStartup;
            // The report runs whether or not the key is on.
            if (now >= s_nextSay) { Say(now); }
            if (!On || now < s_nextSweep) { return; }
            // Scheduled before the sweep, so a sweep that throws is not retried on the next frame.
            // The key is switched off instead.
            s_nextSweep = now + 5f;
            try
            {
                Sweep(now);
            }
            catch (Exception e)
            {
                EasyBakeLog.Debug("[BakeMem] release sweep threw (key turned off): " + e.Message);
                Enabled.Value = false;
            }
        }

        /// <summary>
        /// A zone qualifies when its bake is not stale, its cache file exists, it was saved at
        /// least idle seconds ago, and no save is pending. Any failure clears its timer. With idle
        /// 30, a zone saved 30 s before a sweep at t=100 is recorded then and released at the first
        /// sweep from t=130 on.
        /// </summary>
        private static void Sweep(float now)
        {
            float idle = IdleSeconds != null ? IdleSeconds.Value : 30f;
            s_gone.Clear();
            s_gone.UnionWith(s_eligibleSince.Keys);
            ZoneTracker.ForEachBakedZone((Vector2s coord, MeshBaker.BakeResult bake, bool stale) =>
            {
                s_gone.Remove(coord);
                if (stale || !MeshCacheStore.HasDiskFile(coord) || MeshCacheStore.SavedAgo(coord) < idle || MeshCacheStore.SavePending(coord))
                {
                    s_eligibleSince.Remove(coord);
                    return;
                }
                float since;
                if (!s_eligibleSince.TryGetValue(coord, out since))
                {
                    s_eligibleSince[coord] = now;
                    return;
                }
                if (now - since < idle) { return; }
                // Release only touches meshes that are still readable, so sweeps after the first
                // find nothing more to free in an already released zone.
                ReleaseList(bake.Batches);
                ReleaseList(bake.FarBatches);
            });
            foreach (Vector2s coord in s_gone)
            {
                s_eligibleSince.Remove(coord);
            }
        }

        private static void ReleaseList(List<MeshBaker.BatchInstance> list)
        {
            if (list == null) { return; }
            for (int i = 0; i < list.Count; i++)
            {
                Mesh mesh = list[i].Mesh;
                // A mesh that is already non-readable has no CPU copy to free, and it is left out
                // of the counts.
                if (mesh == null || !mesh.isReadable) { continue; }
                // Measured before the upload, while the mesh can still be read.
                long bytes = CpuBytes(mesh);
                // UploadMeshData(true) sends the data to the GPU and frees the CPU copy, which
                // makes the mesh non-readable.
                mesh.UploadMeshData(true);
                s_released.Add(mesh.GetInstanceID());
                w_released++;
                t_released++;
                w_bytes += bytes;
                t_bytes += bytes;
            }
        }

        /// <summary>
        /// An estimate, not a measured size: vertex count times 48, plus indices at 4 bytes
        /// (UInt32) or 2 bytes (UInt16). For example, 1,000 vertices and 3,000 UInt16 indices give
        /// 48,000 + 6,000 = 54,000 bytes.
        /// </summary>
        private static long CpuBytes(Mesh m)
        {
            long vertices = m.vertexCount;
            long indices = 0L;
            for (int i = 0; i < m.subMeshCount; i++)
            {
                indices += m.GetIndexCount(i);
            }
            return vertices * 48L + indices * (m.indexFormat == IndexFormat.UInt32 ? 4L : 2L);
        }

        /// <summary>
        /// True when either batch list holds a mesh this class freed that is still non-readable. A
        /// mesh that is readable again no longer counts.
        /// </summary>
        internal static bool AnyReleased(MeshBaker.BakeResult bake)
        {
            if (s_released.Count == 0 || bake == null) { return false; }
            return Has(bake.Batches) || Has(bake.FarBatches);
        }

        private static bool Has(List<MeshBaker.BatchInstance> list)
        {
            if (list == null) { return false; }
            for (int i = 0; i < list.Count; i++)
            {
                Mesh mesh = list[i].Mesh;
                if (mesh != null && !mesh.isReadable && s_released.Contains(mesh.GetInstanceID())) { return true; }
            }
            return false;
        }

        internal static void NoteReread(double ms)
        {
            w_rereads++;
            w_rereadMs += ms;
        }

        internal static void NoteRereadFailed()
        {
            w_failed++;
        }

        private static void Say(float now)
        {
            // Window counters are zeroed here even when debug is off, so they never hold more than
            // 30 s of activity. The session totals t_released and t_bytes are never zeroed.
            s_nextSay = now + 30f;
            if (!EasyBakeLog.DebugOn())
            {
                w_failed = w_rereads = w_released = 0;
                w_bytes = 0L;
                w_rereadMs = 0d;
                return;
            }
            long readable = 0L;
            int readableN = 0;
            // Walks every baked zone, stale ones included, to total the meshes still holding a CPU
            // copy. This walk only runs when debug logging is on.
            ZoneTracker.ForEachBakedZone((Vector2s coord, MeshBaker.BakeResult bake, bool stale) =>
            {
                Count(bake.Batches, ref readable, ref readableN);
                Count(bake.FarBatches, ref readable, ref readableN);
            });
            EasyBakeLog.Debug(string.Format("[BakeMem] 30 s: key {0}; baked meshes still holding a RAM copy {1} ({2:0.0} MB); released this window {3} ({4:0.0} MB), ",
                    On ? "on" : "off", readableN, readable / 1048576f, w_released, w_bytes / 1048576f)
                + string.Format("session {0} ({1:0.0} MB); read back from zone files for a save {2} ({3:0.0} ms), failed {4} (zone file removed, bakes fresh)",
                    t_released, t_bytes / 1048576f, w_rereads, w_rereadMs, w_failed)
                + "; " + GpuReleaseFence.Census());
            w_failed = w_rereads = w_released = 0;
            w_bytes = 0L;
            w_rereadMs = 0d;
        }

        private static void Count(List<MeshBaker.BatchInstance> list, ref long bytes, ref int n)
        {
            if (list == null) { return; }
            for (int i = 0; i < list.Count; i++)
            {
                Mesh mesh = list[i].Mesh;
                if (mesh != null && mesh.isReadable)
                {
                    bytes += CpuBytes(mesh);
                    n++;
                }
            }
        }
    }

    internal static class GpuReleaseFence
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// A buffer released in frame 100 is freed by the first Pump at frame 103 or later.
        /// </summary>
        private const int Frames = 3;
        /// <summary>
        /// When more buffers than this are waiting, the oldest are freed at once, even if they are
        /// younger than Frames.
        /// </summary>
        private const int MaxWaiting = 64;
        private static int w_deferred, w_released, w_overflow;
        private static readonly Queue<Waiting> s_queue = new Queue<Waiting>();

        private struct Waiting
        {
            public GraphicsBuffer B;
            public int Frame;
        }

        internal static void Bind(ConfigFile config)
        {
            Enabled = EbmConfigMove.Bind(config, "24 - Performance - GPU Drawing", "GpuReleaseFence", true,
                "Graphics buffers EBM replaces (when a batch grows) are freed 3 frames later instead of at once, so nothing already sent to the graphics card this frame can use a freed buffer. No visible change. Off = freed at once.");
        }

        /// <summary>
        /// With the key off or unbound, the buffer is freed immediately. Otherwise it is queued
        /// with the current frame number.
        /// </summary>
        internal static void Release(GraphicsBuffer b)
        {
            if (b == null) { return; }
            if (Enabled == null || !Enabled.Value) { b.Release(); return; }
            s_queue.Enqueue(new Waiting { B = b, Frame = Time.frameCount });
            w_deferred++;
            while (s_queue.Count > MaxWaiting)
            {
                s_queue.Dequeue().B?.Release();
                w_overflow++;
            }
        }

        internal static void Pump()
        {
            int frame = Time.frameCount;
            // Entries are queued in non-decreasing frame order, so the loop can stop at the first
            // one that is too young.
            while (s_queue.Count > 0 && frame - s_queue.Peek().Frame >= Frames)
            {
                s_queue.Dequeue().B?.Release();
                w_released++;
            }
        }

        /// <summary>
        /// Frees every waiting buffer, whatever its age.
        /// </summary>
        internal static void FlushAll()
        {
            while (s_queue.Count > 0)
            {
                s_queue.Dequeue().B?.Release();
                w_released++;
            }
        }

        internal static string Census()
        {
            string line = string.Format("GPU release fence {0}: deferred {1}, released {2}, waiting {3}, over the cap {4}",
                Enabled != null && Enabled.Value ? "on" : "off", w_deferred, w_released, s_queue.Count, w_overflow);
            w_overflow = w_released = w_deferred = 0;
            return line;
        }
    }

    internal static class EbmHandoffCensus
    {
        internal static ConfigEntry<bool> Enabled;
        private static int s_lastFrame = -1;
        /// <summary>
        /// Hide and show calls since the last main-camera pre-cull, zeroed in every frame that
        /// counts.
        /// </summary>
        private static int s_hidesSinceRender, s_showsSinceRender;
        private static int w_hides, w_shows, w_gapFrames, w_doubleFrames, w_frames;
        private static int w_waitingAdds, w_waitingRemoves;
        private static float s_nextSay;
        private static bool s_hooked;
        private static bool On { get { return Enabled != null && Enabled.Value; } }
        internal static void Bind(ConfigFile config)
        {
            Enabled = EbmConfigMove.Bind(config, "90 - Debugging", "HandoffCensus", false,
                "Testing aid: counts frames where a piece EBM took over was hidden before its replacement reached the graphics card (gap) or shown again while its replacement was still drawn (double). Debug line every 30 s; both should read 0.");
            if (!s_hooked)
            {
                s_hooked = true;
                Camera.onPreCull += OnPreCull;
            }
        }
        internal static void NoteHide() { if (On) { s_hidesSinceRender++; w_hides++; } }
        internal static void NoteShow() { if (On) { s_showsSinceRender++; w_shows++; } }
        private static void OnPreCull(Camera cam)
        {
            if (Time.frameCount == s_lastFrame || cam == null || cam != Utils.GetMainCamera()) { return; }
            s_lastFrame = Time.frameCount;
            // Called for every passed main-camera frame, before the key check, so it runs even
            // when the census is off.
            EbmShaderWarm.Frame(cam);
            if (!On) { return; }
            w_frames++;
            int adds = EbmIndirect.AddsWaiting;
            int removes = EbmIndirect.RemovesWaiting;
            // A frame counts as a gap when any piece was hidden since the last frame and any add
            // is still waiting. The waiting adds may belong to other pieces, which is why the log
            // calls these counts an upper bound.
            if (s_hidesSinceRender > 0 && adds > 0) { w_gapFrames++; w_waitingAdds += adds; }
            if (s_showsSinceRender > 0 && removes > 0) { w_doubleFrames++; w_waitingRemoves += removes; }
            s_hidesSinceRender = 0; s_showsSinceRender = 0;
            float now = Time.unscaledTime;
            if (now >= s_nextSay)
            {
                // Skips the log on the first pass, when s_nextSay is still 0, and only schedules
                // the next report.
                if (s_nextSay > 0f)
                {
                    EasyBakeLog.Debug("[Handoff] 30 s: " + w_frames + " frame(s), pieces hidden for EBM " + w_hides +
                        ", given back " + w_shows + "; gap frames " + w_gapFrames + " (an add still waiting: " + w_waitingAdds +
                        "), double frames " + w_doubleFrames + " (a remove still waiting: " + w_waitingRemoves + "); both must be 0 (upper bound)");
                }
                s_nextSay = now + 30f;
                w_frames = w_doubleFrames = w_gapFrames = w_shows = w_hides = w_waitingRemoves = w_waitingAdds = 0;
            }
        }
    }
}
