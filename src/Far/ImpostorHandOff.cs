using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// Zone mask for far impostors. Each cell is one zone: 0 not loaded or nothing proven, 128
    /// distant objects created, 255 standing or without ground cover. The mask is centred on the
    /// reference zone and rebuilt every 0.25 s, and FrameLower demotes cells between rebuilds.
    /// </summary>
    internal static class ImpostorHandOff
    {
        // The zone mask the impostor cull reads: 64x64 zones cover +-2048 m.  A bundle whose cull
        // reads the mask's own size lets the mask grow with the far reach; an older bundle keeps 64.
        internal const int BaseSize = 64;
        internal const int MaxSize = 192;
        private const float StandAfter = 3f;   // hand-off zone must have been loaded this long (or marked) before it counts as standing
        private static Texture2D s_tex;
        private static int s_size = BaseSize;
        private static byte[] s_data = new byte[BaseSize * BaseSize];
        private static bool[] s_noGround = new bool[BaseSize * BaseSize];   // cover verdict per cell
        private static bool[] s_tested = new bool[BaseSize * BaseSize];     // the cell has been asked for this pass
        private static Vector2Int s_groundOrigin = new Vector2Int(int.MinValue, 0);
        private static int s_groundTick;
        private static float s_next;
        internal static Vector2Int Origin;
        private static readonly Dictionary<Vector2s, float> s_loadedAt = new Dictionary<Vector2s, float>();
        private static readonly Dictionary<Vector2s, bool> s_marked = new Dictionary<Vector2s, bool>();
        private static readonly HashSet<Vector2s> s_standing = new HashSet<Vector2s>();   // currently standing
        private static int s_sizeAware = -1;

        /// <summary>
        /// Passing false drops the proof, so the zone has to wait StandAfter again before it can
        /// stand.
        /// </summary>
        internal static void Mark(Vector2s zone, bool standing)
        {   // hand-off proof for one zone
            if (standing) s_marked[zone] = true; else s_marked.Remove(zone);
        }

        private static int WantedSize()
        {   // the mask must cover the far reach, not only the 64-zone square
            // The kernel check runs once and is cached. While the cull shader is still null, the
            // result is not cached and the check repeats on the next tick.
            if (s_sizeAware < 0)
            {
                var cs = ImpostorAssets.Cull;
                if (cs == null) return BaseSize;
                s_sizeAware = cs.HasKernel("MaskSizeAware") ? 1 : 0;
                EasyBakeLog.Info(s_sizeAware == 1
                    ? "[FarImpostors] zone mask follows the far reach (the cull reads the mask size): far trees are ground-gated out to the reach"
                    : "[FarImpostors] zone mask stays " + BaseSize + " x " + BaseSize + " (+-2048 m): this impostor bundle predates 1.2.485, far trees past 2048 m are not ground-gated");
            }
            if (s_sizeAware != 1) return BaseSize;
            // The mask needs the reach in zones on both sides plus a margin. With Distance 5000:
            // ceil(78.125) = 79, 2*79+4 = 162. With Distance 1000 the result is 36, which the
            // clamp raises to 64.
            int reach = 2 * Mathf.CeilToInt(ImpostorEngine.Distance / 64f) + 4;
            return Mathf.Clamp(reach + (reach & 1), BaseSize, MaxSize);
        }

        internal static int Size { get { return s_size; } }
        internal static Texture Texture { get { return s_tex; } }
        internal static int StandingZones { get { return s_standing.Count; } }

        internal static void Tick()
        {   // rebuilds the whole mask four times a second; FrameLower demotes zones in between
            int want = WantedSize();
            // A size change reallocates every per-cell array. Resetting s_groundOrigin forces a
            // full ground test, and s_next = 0 makes the rebuild happen on this same call.
            if (s_tex == null || want != s_size)
            {
                if (s_tex != null) UnityEngine.Object.Destroy(s_tex);
                s_size = want;
                s_data = new byte[s_size * s_size];
                s_noGround = new bool[s_size * s_size];
                s_tested = new bool[s_size * s_size];
                s_groundOrigin = new Vector2Int(int.MinValue, 0);
                Texture2D tex = new Texture2D(s_size, s_size, TextureFormat.R8, false, true) { name = "GalreLio_FarZoneMask" };
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                s_tex = tex;
                // Uploads the zeroed data at once, so the cull never reads an uninitialised
                // texture.
                s_tex.SetPixelData(s_data, 0, 0);
                s_tex.Apply(false, false);
                s_next = 0f;
            }
            // Runs on every call, ahead of the throttle, so a zone that unloads is demoted within
            // the frame.
            FrameLower();
            if (Time.unscaledTime < s_next) return;
            s_next = Time.unscaledTime + 0.25f;
            var zs = ZoneSystem.instance;
            var net = ZNet.instance;
            if (zs == null || net == null) return;
            int size = s_size;
            Vector2s pz = ZoneSystem.GetZone(net.GetReferencePosition());
            // The player zone sits at the mask centre. With size 64 and pz (10,-3), Origin is
            // (-22,-35). The ring's reach of 12 is always less than size/2, so every ring zone
            // indexes inside the mask.
            Origin = new Vector2Int(pz.x - size / 2, pz.y - size / 2);
            // Cells outside the ring stay 0 unless ground cover raises them below.
            Array.Clear(s_data, 0, s_data.Length);
            float now = Time.unscaledTime;
            s_lastFull = now;
            s_tests = 0;
            s_raised.Clear();
            NoteQueue(now);
            if (now >= s_nextWaitSay)
            {   // aggregate line, every 30 s
                if (s_waitN > 0 || s_stallN > 0 || s_streamWaitN > 0)
                {
                    EasyBakeLog.Info(string.Format("[FarImpostors] hand-off last 30 s: created {0} zone(s) that waited (average {1:0.0} s, longest {2:0.0} s; {3} with objects standing through EBM's bake, {4} with OblaLin' interior hold, {5} waited for the server's stream) / stalled {6} (no object created for {7:0} s after {8:0} s) / not creatable: never counted (a missing prefab is not waited for); none hidden before its proof (1.2.530)",
                        s_waitN, s_waitN > 0 ? s_waitSum / s_waitN : 0f, s_waitMax, s_bakeStandN, s_ffHeldN, s_streamWaitN, s_stallN, StallQuietSeconds, StallSeconds));
                }
                s_waitN = s_stallN = s_bakeStandN = s_ffHeldN = s_streamWaitN = 0;
                s_waitSum = s_waitMax = 0f;
                s_nextWaitSay = now + StallSeconds;
            }
            // Runs before the ring pass, so per-zone state beyond 12 zones (Chebyshev distance) is
            // dropped and starts fresh when the zone returns.
            Forget(pz, 12);
            bool grid = FarZoneGrid.On;
            ZDOMan zdm = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            // Nearest rings come first, so the 32-test budget per rebuild goes to the closest
            // zones. The square holds 25*25 = 625 zones.
            foreach (Vector2Int off in RingOrder(12))
            {
                Vector2s z = new Vector2s(pz.x + off.x, pz.y + off.y);
                byte v = 0;
                if (grid ? FarZoneGrid.Loaded(z) : zs.IsZoneLoaded(z))
                {
                    float at;
                    if (!s_loadedAt.TryGetValue(z, out at)) s_loadedAt[z] = at = now;
                    // A zone stands only if it is in the active area, all its objects are created,
                    // and it has been loaded StandAfter seconds or was marked. Otherwise it gets
                    // 128 if its distant objects are created. Each Created call that reaches
                    // CountUncreated spends one test.
                    if (ZNetScene.InActiveArea(ZoneSystem.GetZonePos(z), pz) && Created(zdm, scene, z, false, now - at)
                        && (now - at >= StandAfter || s_marked.ContainsKey(z))) v = 255;
                    else if (Created(zdm, scene, z, true, now - at)) v = 128;
                }
                else
                {   // a zone that unloaded forgets everything it proved
                    s_loadedAt.Remove(z); s_createdAll.Remove(z); s_createdDistant.Remove(z); s_marked.Remove(z); s_progAll.Remove(z); s_progDistant.Remove(z); s_streamSeen.Remove(z);
                }
                // The hand-off event fires only on the transition into standing, not on every
                // pass.
                if (v == 255) { if (s_standing.Add(z)) ImpostorEngine.RaiseHandedOff(z); }
                else s_standing.Remove(z);
                int x = z.x - Origin.x, y = z.y - Origin.y;
                s_data[y * size + x] = v;
                if (v != 0) s_raised.Add(z);
            }
            if (FarGroundCover.On)
            {   // cells without ground cover are hidden too; a full re-test every 4th pass or when the origin moved
                // One pass in four, about once a second, or any origin move re-tests every cell.
                // In between, only cells that are newly empty are tested.
                bool full = (s_groundTick++ & 3) == 0 || Origin != s_groundOrigin;
                if (full) s_groundOrigin = Origin;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        int at = y * size + x;
                        bool empty = s_data[at] == 0;
                        if (full || (empty && !s_tested[at]))
                        {
                            s_noGround[at] = empty && !FarGroundCover.Covered(new Vector2s(Origin.x + x, Origin.y + y));
                            // Cells that are not empty are marked untested, so they are tested
                            // again once they empty.
                            s_tested[at] = empty;
                        }
                        else if (!empty) s_tested[at] = false;
                        // Cells raised by the ground test are not added to s_standing or s_raised.
                        if (empty && s_noGround[at]) s_data[at] = 255;
                    }
                }
            }
            s_tex.SetPixelData(s_data, 0, 0);
            s_tex.Apply(false, false);
        }

        private static List<Vector2Int> RingOrder(int reach)
        {   // zone offsets of the square, nearest ring first
            if (s_ring != null && s_ringReach == reach) return s_ring;
            s_ring = new List<Vector2Int>((2 * reach + 1) * (2 * reach + 1));
            s_ringReach = reach;
            for (int y = -reach; y <= reach; y++)
                for (int x = -reach; x <= reach; x++)
                    s_ring.Add(new Vector2Int(x, y));
            // Sorts by Chebyshev ring. List.Sort is not stable, so the order within a ring is not
            // fixed.
            s_ring.Sort((a, b) => Math.Max(Math.Abs(a.x), Math.Abs(a.y)).CompareTo(Math.Max(Math.Abs(b.x), Math.Abs(b.y))));
            return s_ring;
        }

        private static readonly HashSet<Vector2s> s_createdAll = new HashSet<Vector2s>();      // zones with every object created
        private static readonly HashSet<Vector2s> s_createdDistant = new HashSet<Vector2s>();  // zones with every distant object created
        private static readonly List<Vector2s> s_raised = new List<Vector2s>();
        private static int s_ringReach = -1;
        private static List<Vector2Int> s_ring;
        private static readonly List<Vector2s> s_forget = new List<Vector2s>();
        private static readonly List<ZDO> s_buf = new List<ZDO>();
        private static float s_lastFull = -10f;
        /// <summary>
        /// Live means a mask exists that was rebuilt within the last second.
        /// </summary>
        internal static bool Live { get { return s_tex != null && Time.unscaledTime - s_lastFull <= 1f; } }   // a mask in hand that was refreshed recently
        internal static bool Stands(Vector2s z, byte need)
        {   // the mask's own verdict for a zone: 128 distant objects created, 255 standing
            if (s_tex == null) return false;
            int mx = z.x - Origin.x, my = z.y - Origin.y;
            // Zones outside the mask never count as standing or created.
            if (mx < 0 || my < 0 || mx >= s_size || my >= s_size) return false;
            return s_data[my * s_size + mx] >= need;
        }
        private const int TestsPerTick = 32;   // creation tests per rebuild
        private const float StallSeconds = 30f;      // a zone loaded this long ...
        private const float StallQuietSeconds = 10f; // ... with nothing created for this long is stalled
        private static int s_tests;
        private static bool s_stallSaid;
        private static int s_waitN;
        private static int s_stallN;
        private static float s_waitSum;
        private static float s_waitMax;
        private static float s_nextWaitSay;
        private static readonly Dictionary<int, int> s_leftByPrefab = new Dictionary<int, int>();
        private static float s_queueFallAt;
        private const float QuietSeconds = 2f;       // a received count unchanged this long counts as a quiet stream
        private static int s_bakeStandN;
        private static int s_ffHeldN;
        private static void NoteQueue(float now)
        {   // evidence that StreamPacer is still draining: a count that fell
            int q = StreamPacer.QueueCount;
            // Only a drop in the count counts as draining. An unchanged or growing queue leaves
            // the stamp alone.
            if (q < s_queueLast) s_queueFallAt = now;
            s_queueLast = q;
        }
        private static int s_queueLast = int.MaxValue;
        private const float StreamBoundSeconds = 15f;   // a zone loaded this long hands its far copies off regardless of the stream
        private const int QuietRecvPerSecond = 50;      // a receive rate this low means the stream is done
        private static readonly Dictionary<Vector2s, ValueTuple<int, float>> s_progAll = new Dictionary<Vector2s, ValueTuple<int, float>>();
        private static readonly Dictionary<Vector2s, ValueTuple<int, float>> s_progDistant = new Dictionary<Vector2s, ValueTuple<int, float>>();
        private static bool StreamComplete(Vector2s z, float loadedFor)
        {   // on a client, a zone counts as complete only once its ZDO stream has arrived (or the bound ran out)
            // A server, or no network at all, never waits for a stream.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
            float now = Time.unscaledTime;
            // s_buf holds the zone's objects as filled by the CountUncreated call just before this
            // one, so this must run right after it.
            int n = s_buf.Count;
            int own = 0;   // in-zone far tree objects on hand
            foreach (ZDO zdo in s_buf)
            {
                if (zdo == null || FarVegKinds.KindOfPrefabHash(zdo.GetPrefab()) < 0) continue;
                Vector3 p = zdo.GetPosition();
                if (FarVegSeen.ZoneOf(p.x) == z.x && FarVegSeen.ZoneOf(p.z) == z.y) own++;
            }
            bool recentSameCount = s_streamSeen.ContainsKey(z);
            bool ready = false;
            // against the expected far tree count: at least half of it, or at most 3 short
            int total;
            if (FarVegRunner.TryReplayCount(FarVegSeen.ZoneKey(z.x, z.y), out total) && total > 0)
            {
                // With 10 far trees expected, 5 on hand is enough. With 4 expected, 1 on hand is
                // enough, since 4 - 1 <= 3.
                if (own >= total * 0.5f || total - own <= 3) ready = true;
            }
            if (!ready)
            {   // quiet fallback: the received count stopped changing and the receive rate is low
                ValueTuple<int, float> seen;
                // The quiet clock restarts whenever the received count changes.
                if (!s_streamSeen.TryGetValue(z, out seen) || seen.Item1 != n) seen = s_streamSeen[z] = new ValueTuple<int, float>(n, now);
                ZDOMan zdm = ZDOMan.instance;
                if (now - seen.Item2 >= QuietSeconds && zdm != null && zdm.GetRecvZDOs() < QuietRecvPerSecond) ready = true;   // this zone is done downloading, not in progress
            }
            if (!ready && loadedFor >= StreamBoundSeconds)
            {   // bounded: never wait for the stream longer than this
                ready = true;
                if (!s_streamBoundSaid)
                {
                    s_streamBoundSaid = true;
                    EasyBakeLog.Info("[FarImpostors] zone (" + z.x + "," + z.y + "): ZDO stream not proven complete after " + StreamBoundSeconds.ToString("0") + " s (received " + n + " object(s), " + own + " far tree(s) of " + (total > 0 ? total.ToString() : "unknown") + " expected): its far copies hand off (once per session; 1.2.531)");
                }
            }
            // A zone is counted as having waited for the stream only if an earlier call had
            // already left it waiting.
            if (ready) { s_streamSeen.Remove(z); if (recentSameCount) s_streamWaitN++; }
            return ready;
        }
        private static bool Created(ZDOMan zdm, ZNetScene scene, Vector2s z, bool distantOnly, float loadedFor)
        {   // loadedFor: how long THIS zone has been loaded (the stall clock)
            int uncreated; int fall; int leftN;
            // A zone with every object created also satisfies a distant-only query.
            if (s_createdAll.Contains(z) || (distantOnly && s_createdDistant.Contains(z))) return true;
            if (zdm == null || scene == null) return false;
            HashSet<Vector2s> done = distantOnly ? s_createdDistant : s_createdAll;   // a Distant hand-off admits either set
            // Past the budget, the zone reads as not created for this pass and is retried on the
            // next one.
            if (s_tests >= TestsPerTick) return false;
            s_tests++;
            // Fills s_buf, which StreamComplete and LeftNames then read.
            uncreated = FarVegSeen.CountUncreated(zdm, scene, z, distantOnly, s_buf, out fall, out leftN);
            if (uncreated == 0)
            {   // every object in the zone has a live instance this frame - complete once the stream agrees
                if (!StreamComplete(z, loadedFor)) return false;
                done.Add(z);
                if (distantOnly) s_progDistant.Remove(z); else s_progAll.Remove(z);
                if (fall > 0) s_bakeStandN++;
                if (leftN > 0) s_ffHeldN++;
                // Waits under 0.5 s are left out of the 30 s summary.
                if (loadedFor >= 0.5f) { s_waitN++; s_waitSum += loadedFor; if (loadedFor > s_waitMax) s_waitMax = loadedFor; }
                return true;
            }
            // incomplete: wait while the count keeps falling, declare a stall once it stopped for long enough
            Dictionary<Vector2s, ValueTuple<int, float>> progress = distantOnly ? s_progDistant : s_progAll;
            float now = Time.unscaledTime;
            ValueTuple<int, float> prog;
            // Only a falling count resets the stamp. A rising count keeps the old stamp, so it
            // does not delay a stall.
            if (!progress.TryGetValue(z, out prog) || uncreated < prog.Item1) prog = progress[z] = new ValueTuple<int, float>(uncreated, now);   // new count, or PROGRESS: stamp resets
            // Example: a zone loaded 40 s whose count last fell 12 s ago is stalled. The same zone
            // loaded only 25 s keeps waiting.
            if (loadedFor < StallSeconds || now - prog.Item2 < StallQuietSeconds) return false;   // still crawling (or just started): keep waiting
            if (StreamPacer.QueueCount > 0 && now - s_queueFallAt < StallQuietSeconds) return false;   // StreamPacer's queue is still falling: progress, keep waiting
            done.Add(z);   // stalled: its objects are not creatable, hand off
            progress.Remove(z);
            s_stallN++;
            if (!s_stallSaid) { s_stallSaid = true; EasyBakeLog.Info("[FarImpostors] zone (" + z.x + "," + z.y + "): " + uncreated + " object(s) still not created (" + LeftNames(scene, distantOnly) + ") and none created for " + StallQuietSeconds.ToString("0") + " s (loaded " + loadedFor.ToString("0") + " s): stalled, its far copies hand off (once per session; 1.2.531 names the objects)"); }
            return true;
        }
        private static string LeftNames(ZNetScene scene, bool distantOnly)
        {   // prefab names + counts of a stalled zone's still uncreated objects
            s_leftByPrefab.Clear();
            foreach (ZDO zdo in s_buf)
            {
                if (zdo == null) continue;
                if (distantOnly && !zdo.Distant) continue;
                int ph = zdo.GetPrefab();
                if (!FarVegSeen.IsUncreated(zdo, ph, scene)) continue;
                int c; s_leftByPrefab[ph] = s_leftByPrefab.TryGetValue(ph, out c) ? c + 1 : 1;
            }
            StringBuilder sb = new StringBuilder();
            int shown = 0;
            foreach (KeyValuePair<int, int> kv in s_leftByPrefab)
            {
                // At most three prefabs are listed before the ellipsis, in dictionary order.
                if (shown++ == 3) { sb.Append(", …"); break; }
                GameObject prefab = scene != null ? scene.GetPrefab(kv.Key) : null;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(prefab != null ? prefab.name : kv.Key.ToString()).Append(" x").Append(kv.Value);
            }
            return sb.ToString();
        }
        private static readonly Dictionary<Vector2s, ValueTuple<int, float>> s_streamSeen = new Dictionary<Vector2s, ValueTuple<int, float>>();
        private static bool s_streamBoundSaid;   // diagnostic: the first bounded hand-off of the session
        private static int s_streamWaitN;   // zones that waited for the server's stream
        private static void Forget(Vector2s pz, int reach)
        {   // every set: zones that left the reach
            s_forget.Clear();
            // Zones are collected first and removed afterwards, because removing from a set while
            // enumerating it throws.
            foreach (Vector2s z in s_loadedAt.Keys) if (Math.Abs(z.x - pz.x) > reach || Math.Abs(z.y - pz.y) > reach) s_forget.Add(z);
            foreach (Vector2s z in s_createdDistant) if (Math.Abs(z.x - pz.x) > reach || Math.Abs(z.y - pz.y) > reach) s_forget.Add(z);
            foreach (Vector2s z in s_forget)
            {
                s_loadedAt.Remove(z); s_createdAll.Remove(z); s_createdDistant.Remove(z); s_marked.Remove(z); s_progAll.Remove(z); s_progDistant.Remove(z); s_streamSeen.Remove(z);   // a zone that left range clears like a standing one
            }
        }

        // Demote a zone the moment it leaves the live window, not at the next throttled rebuild.
        private static void FrameLower()
        {
            if (s_tex == null || s_raised.Count == 0) return;
            var zs = ZoneSystem.instance;
            var net = ZNet.instance;
            if (zs == null || net == null) return;
            Vector2s pz = ZoneSystem.GetZone(net.GetReferencePosition());
            bool grid = FarZoneGrid.On;
            bool dirty = false;
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = s_raised.Count - 1; i >= 0; i--)
            {
                Vector2s z = s_raised[i];
                int x = z.x - Origin.x, y = z.y - Origin.y;
                // The origin moved past this zone, so it is not in the mask any more.
                if (x < 0 || y < 0 || x >= s_size || y >= s_size) { s_raised.RemoveAt(i); continue; }
                int at = y * s_size + x; byte was = s_data[at]; byte v = was;
                if (!(grid ? FarZoneGrid.Loaded(z) : zs.IsZoneLoaded(z))) v = 0;
                else if (was == 255 && !ZNetScene.InActiveArea(ZoneSystem.GetZonePos(z), pz))
                {   // left the active area: 128 if its objects were proven created, else 0
                    v = s_createdDistant.Contains(z) || s_createdAll.Contains(z) ? (byte)128 : (byte)0;
                }
                if (v != was)
                {
                    // A demotion to 0 still keeps the cell at 255 when it has no ground cover.
                    if (v == 0 && FarGroundCover.On && !FarGroundCover.Covered(z)) v = 255;   // no ground cover: stays hidden
                    // Any value below 255 ends standing. A zone at 0 leaves s_raised, so it is not
                    // checked again until a rebuild raises it.
                    if (v != was) { s_data[at] = v; dirty = true; if (v != 255) s_standing.Remove(z); if (v == 0) s_raised.RemoveAt(i); }
                }
            }
            if (dirty) { s_tex.SetPixelData(s_data, 0, 0); s_tex.Apply(false, false); }
        }

        internal static void Clear()
        {
            // s_size and the cached kernel check survive this. A null texture makes the next Tick
            // recreate the mask. The wait and stall counters are kept as well.
            if (s_tex != null) UnityEngine.Object.Destroy(s_tex);
            s_tex = null;
            s_loadedAt.Clear();
            s_marked.Clear();
            s_standing.Clear();
            s_createdAll.Clear();
            s_createdDistant.Clear();
            s_raised.Clear();
            s_stallSaid = false;
            s_progAll.Clear();
            s_progDistant.Clear();
            s_streamSeen.Clear();
            s_streamBoundSaid = false;
        }
    }
}
