using BepInEx.Configuration;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// Water >> Hide buried water tiles.
    /// <para>A zone water tile whose whole sheet lies under the terrain is not drawn. The tile is judged
    /// against its own heightmap: every height sample the tile's bounds cover must be above the water
    /// surface plus the highest wave crest (<see cref="CrestPerDepth"/> times the wave depth factor) plus
    /// <see cref="WaveSpare"/>. Tiles are re-tested when they first appear, whenever their heightmap
    /// reports a change, and one at a time as a backstop spread over <c>BackstopSeconds</c>.</para>
    /// <para>Verify mode hides nothing; it counts the tiles that would be hidden and checks each with
    /// terrain raycasts. Nothing runs without graphics (a dedicated server).</para>
    /// </summary>
    internal static class WaterHideBuried
    {
        internal static ConfigEntry<bool>? Enabled;   // hide buried tiles
        internal static ConfigEntry<bool>? Verify;    // count what would be hidden, hide nothing

        // Backstop sweep interval for each zone water tile. The ground changes hook is the main path;
        // this only catches a change the hook missed.
        private const float BackstopSeconds = 30f;
        private const float ScanSeconds     = 0.5f;  // the cheap water-tile scan is not the per-tile work
        // Wave height above the surface per unit of wave depth (crest and trough), and the spare margin
        // added on top of the crest.
        internal const float CrestPerDepth = 18.64f;
        internal const float TroughPerDepth = 4.66f;
        internal const float WaveSpare = 0.5f;

        private sealed class Hook
        {
            public Heightmap Hm = null!;
            public System.Action Fwd = null!;
            public int Users;
            public bool Dirty;
        }

        private sealed class Tile
        {
            public WaterVolume Volume = null!;
            public MeshRenderer Renderer = null!;
            public Hook? Hook;      // the heightmap this tile judges against
            public bool Hidden, WouldHide, PriorForceOff;
            public int Seen;        // sweep number, so ones that left are forgotten
            public string Why = "";   // the decision's reason, for the census and nothing else
        }

        /// <summary>
        /// A ConditionalWeakTable cannot be enumerated, so s_hookList mirrors it for the per-tick
        /// dirty check.
        /// </summary>
        private static readonly ConditionalWeakTable<Heightmap, Hook> s_hooks = new();
        private static readonly List<Hook> s_hookList = new();
        private static readonly Dictionary<WaterVolume, Tile?> s_tiles = new();
        private static readonly List<Tile> s_order = new();
        private static readonly List<WaterVolume> s_gone = new();
        private static readonly List<System.Func<Bounds, bool>> s_vetoes = new();
        private static string s_state = "";
        private static int s_rr, s_scanStamp;
        private static float s_nextScan, s_nextCensus, s_nextBackstop;
        private static bool s_wasActive;

        // --- census (reset every census) ---
        private static int w_tests, w_byNew, w_byTerrain, w_byBackstop, w_hides, w_shows, w_vetoed;
        private static int w_falseHides, w_raycasts, w_whyBuried, w_whyPast, w_whyAbove;
        private static int w_whyNotBuilt, w_whyOther;
        private static readonly HashSet<string> s_sizesSaid = new();
        private static int s_terrainMask = -1;
        private static long s_totalRays, s_totalFalse;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = EbmConfigMove.Bind(cfg, "41 - Water Performance", "WaterHideBuriedTiles", true,
                "Water tiles that lie completely under the ground (the terrain above the water and its highest wave everywhere on the tile) are not drawn. "
                + "Swimming, boats and everything else about the water are unchanged. Off = as before.");
            Verify = EbmConfigMove.Bind(cfg, "90 - Debugging", "WaterHideBuriedTilesVerify", false,
                "Test twin of WaterHideBuriedTiles: nothing is hidden; the log counts the tiles it would hide and checks each with ground raycasts (FALSE HIDES must be 0). Off = no test.");
        }

        // ---------------- shared bury model ----------------

        /// <summary>
        /// The wave depth factor in 0..1: the forced depth when the volume has one, otherwise the deepest
        /// of the heightmap's four ocean depth corners over 10 m. 1 (the deep side) when nothing can be read.</summary>
        internal static float WaveDepth01(WaterVolume v)
        {
            if (v == null) return 1f;
            // A negative forced depth means none is set.
            if (v.m_forceDepth >= 0f) return Mathf.Clamp01(v.m_forceDepth);
            float[]? a = null;
            try
            {
                a = v.m_heightmap != null ? v.m_heightmap.GetOceanDepth() : null;
            }
            catch { }
            // An unreadable depth falls back to the deep side, the highest crest, which leans
            // toward showing the tile.
            if (a == null || a.Length < 4) return 1f;
            float d = 0f;
            // A corner depth of 5 m gives 0.5; 12 m clamps to 1. The deepest corner wins, so the
            // crest is never underestimated.
            for (int i = 0; i < 4; i++) d = Mathf.Max(d, Mathf.Clamp01(a[i] / 10f));
            return d;
        }

        /// <summary>
        /// Volumes under a ZNetView are excluded; only unowned zone water counts.
        /// </summary>
        internal static bool IsZoneTile(WaterVolume v) => v != null && v.m_waterSurface != null
            && v.m_heightmap != null && v.gameObject.GetComponentInParent<ZNetView>() == null;

        /// <summary>
        /// Another part of the program can refuse to have a tile hidden: the callback gets the tile's
        /// bounds and returns true to keep it visible.</summary>
        internal static void AddVeto(System.Func<Bounds, bool> keepVisible)
        {
            if (keepVisible != null && !s_vetoes.Contains(keepVisible)) s_vetoes.Add(keepVisible);
        }

        internal static bool IsHidden(WaterVolume v) => v != null && s_tiles.TryGetValue(v, out Tile? t) && t != null && t.Hidden;

        // ---------------- the pass ----------------

        internal static void Tick()
        {
            // Graphics off (a dedicated server): nothing to hide.
            bool headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            bool on     = !headless && Enabled != null && Enabled.Value;
            bool verify = !headless && Verify  != null && Verify.Value;

            if (!on && !verify)
            {
                // Both were turned off, so everything is restored and every hook is detached once.
                if (s_wasActive) ReleaseAll();
                s_wasActive = false;
                Say(headless
                    ? "off (no graphics: dedicated server)"
                    : "off (WaterHideBuriedTiles and its Verify are off)");
                return;
            }
            // Enabled was switched off while verify stays on. Tiles are shown, but tracking and
            // hooks are kept.
            if (s_wasActive && !on) ShowAll();
            s_wasActive = true;
            Say(on ? (verify ? "on + VERIFY counts" : "on (buried water tiles are not drawn)")
                   : "VERIFY (nothing hidden; would-be hides checked with ground raycasts)");

            float now = Time.unscaledTime;
            if (now >= s_nextScan)
            {
                s_nextScan = now + ScanSeconds;
                Scan(on, verify);
            }

            for (int i = 0; i < s_hookList.Count; i++)
            {
                Hook h = s_hookList[i];
                if (!h.Dirty) continue;
                // The flag is cleared before the retest, and every tile on that heightmap is
                // retested.
                h.Dirty = false;
                for (int o = 0; o < s_order.Count; o++)
                    if (ReferenceEquals(s_order[o].Hook, h)) { Decide(s_order[o], on, verify); w_byTerrain++; }
            }
            if (s_order.Count > 0 && now >= s_nextBackstop)
            {
                // Spreads one round over BackstopSeconds, so each tile is retested about every 30
                // s whatever the count. For example, 60 tiles give one test every 0.5 s. The
                // modulo also keeps s_rr in range after the list shrinks.
                s_nextBackstop = now + BackstopSeconds / s_order.Count;
                s_rr = (s_rr + 1) % s_order.Count;
                Decide(s_order[s_rr], on, verify);
                w_byBackstop++;
            }

            if (on)
                for (int i = 0; i < s_order.Count; i++)
                {
                    Tile t = s_order[i];
                    // Reapplies the hide if something else cleared forceRenderingOff on a hidden
                    // tile.
                    if (t.Hidden && t.Renderer != null && !t.Renderer.forceRenderingOff)
                        t.Renderer.forceRenderingOff = true;    // keep a hidden tile hidden if it was turned back on
                }

            if (now >= s_nextCensus) Census(on, verify);
        }

        private static void Scan(bool on, bool verify)
        {
            List<WaterVolume>? all = WaterVolume.Instances;
            // The stamp marks tiles seen in this scan; unmarked ones are forgotten below.
            int stamp = ++s_scanStamp;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    WaterVolume v = all[i];
                    if (v == null) continue;
                    if (s_tiles.TryGetValue(v, out Tile? t))
                    {
                        if (t != null) t.Seen = stamp;
                        continue;
                    }
                    // Non-zone volumes are cached as null so IsZoneTile is not rerun for them
                    // every scan.
                    if (!IsZoneTile(v)) { s_tiles[v] = null; continue; }
                    t = new Tile { Volume = v, Renderer = v.m_waterSurface, Hook = HookFor(v.m_heightmap), Seen = stamp };
                    s_tiles[v] = t;
                    s_order.Add(t);
                    // Decided at once, so a buried tile is not drawn until the next scan.
                    Decide(t, on, verify);  // at once, not half a second later
                    w_byNew++;
                }
            s_gone.Clear();
            // Drops destroyed keys, and tiles whose renderer is gone or that were absent from this
            // scan. They are gathered first because the dictionary cannot change while it is
            // enumerated. Null entries stay until their volume is destroyed.
            foreach (KeyValuePair<WaterVolume, Tile?> kv in s_tiles)
                if (kv.Key == null || (kv.Value != null && (kv.Value.Renderer == null || kv.Value.Seen != stamp)))
                    s_gone.Add(kv.Key!);
            for (int i = 0; i < s_gone.Count; i++) Forget(s_gone[i]);
        }

        private static Hook HookFor(Heightmap hm)
        {
            if (!s_hooks.TryGetValue(hm, out Hook? h))
            {
                Hook captured = h = new Hook { Hm = hm };
                // The delegate is kept on the hook so the same instance can be unsubscribed later.
                // The event only sets a flag; the work happens in Tick.
                h.Fwd = () => captured.Dirty = true;
                hm.m_clearConnectedWearNTearCache += h.Fwd;
                s_hooks.Add(hm, h);
                s_hookList.Add(h);
            }
            // Tiles sharing a heightmap share one hook. Users counts them, so the event is
            // detached only when the last tile leaves.
            h.Users++;
            return h;
        }

        private static void Unhook(Hook? hook)
        {
            if (hook == null || --hook.Users > 0) return;
            if (hook.Hm != null)
            {
                try { hook.Hm.m_clearConnectedWearNTearCache -= hook.Fwd; } catch { }
                s_hooks.Remove(hook.Hm);
            }
            s_hookList.Remove(hook);
        }

        private static void Forget(WaterVolume key)
        {
            // A key without an entry is still removed.
            if (!s_tiles.TryGetValue(key, out Tile? t)) { s_tiles.Remove(key); return; }
            if (t != null)
            {
                // A hidden tile that is forgotten gets its prior state back, not plain visibility.
                if (t.Hidden && t.Renderer != null) t.Renderer.forceRenderingOff = t.PriorForceOff;
                Unhook(t.Hook);
                s_order.Remove(t);
            }
            s_tiles.Remove(key);
        }

        private static void Decide(Tile t, bool on, bool verify)
        {
            if (t.Renderer == null || t.Volume == null) return;
            w_tests++;
            bool bury = IsBuried(t, out t.Why);
            if (bury)
            {
                Bounds b = t.Renderer.bounds;
                for (int i = 0; i < s_vetoes.Count; i++)
                {
                    bool keep;
                    // A veto that throws counts as keep visible.
                    try { keep = s_vetoes[i](b); } catch { keep = true; }
                    if (keep) { bury = false; t.Why = "vetoed"; w_vetoed++; break; }
                }
            }
            switch (t.Why)
            {
                case "buried":                             w_whyBuried++; break;
                case "tile reaches past its heightmap":    w_whyPast++; break;
                case "water above the ground somewhere":   w_whyAbove++; break;
                case "heightmap not built yet":            w_whyNotBuilt++; break;
                // Already counted in w_vetoed when the veto fired.
                case "vetoed": break;                               // counted once, at the test itself
                default: w_whyOther++; break;
            }
            // Raycasts run only for would-be hides and only in verify mode.
            if (bury && verify) CheckWithRays(t);
            t.WouldHide = bury;
            // Verify wins over Enabled: with both on, nothing is hidden.
            bool want = bury && on && !verify;
            if (want && !t.Hidden)
            {
                // The renderer's own value is remembered so that showing restores it rather than
                // forcing it on.
                t.PriorForceOff = t.Renderer.forceRenderingOff;
                t.Renderer.forceRenderingOff = true;
                t.Hidden = true;
                w_hides++;
            }
            else if (!want && t.Hidden)
            {
                t.Renderer.forceRenderingOff = t.PriorForceOff;
                t.Hidden = false;
                w_shows++;
            }
        }

        /// <summary>The tile is buried only if every heightmap sample its bounds cover (one sample of slack
        /// on each side) lies above the water surface plus the wave crest and <see cref="WaveSpare"/>.
        /// A tile reaching more than one sample past its heightmap is not judged; a heightmap that cannot
        /// be read yet is not judged either.</summary>
        private static bool IsBuried(Tile t, out string why)
        {
            WaterVolume v = t.Volume;
            Heightmap? hm = v.m_heightmap;
            if (hm == null) { why = "no heightmap"; return false; }
            // This is the ground height every sample must exceed. For example, a surface at 30
            // with depth factor 1 gives 30 + 18.64 + 0.5 = 49.14.
            float lowest = v.gameObject.transform.position.y + v.m_surfaceOffset
                + CrestPerDepth * WaveDepth01(v)    // the crest, at the deep end; the trough is not the claim
                + WaveSpare;
            Bounds box = t.Renderer.bounds;
            int width = hm.m_width;
            float scale = hm.m_scale;
            if (width <= 0 || scale <= 0f) { why = "heightmap not sized"; return false; }
            Vector3 origin = hm.transform.position;
            int half = width / 2;
            SaySize(box, width, scale);
            // The tile's bounds in heightmap sample coordinates (the heightmap is centred on its position).
            float gx0 = (box.min.x - origin.x) / scale + half;
            float gx1 = (box.max.x - origin.x) / scale + half;
            float gz0 = (box.min.z - origin.z) / scale + half;
            float gz1 = (box.max.z - origin.z) / scale + half;
            // Allows one sample of overhang on each side. Beyond that the heightmap does not cover
            // the tile, so the tile stays visible.
            if (gx0 < -1f || gz0 < -1f || gx1 > width + 1f || gz1 > width + 1f)
            {
                why = "tile reaches past its heightmap";
                return false;
            }
            // Widens the range by one sample each side and clamps it to 0..width. The loops below
            // are inclusive, so up to width + 1 samples per row are read.
            int fromX = Mathf.Max(0, Mathf.FloorToInt(gx0) - 1), toX = Mathf.Min(width, Mathf.CeilToInt(gx1) + 1);
            int fromZ = Mathf.Max(0, Mathf.FloorToInt(gz0) - 1), toZ = Mathf.Min(width, Mathf.CeilToInt(gz1) + 1);
            try
            {
                for (int gz = fromZ; gz <= toZ; gz++)
                    for (int gx = fromX; gx <= toX; gx++)
                    {
                        // Heights are relative to the heightmap's own y. Any throw from the loop
                        // is reported as not built yet, and the tile stays drawn.
                        if (hm.GetHeight(gx, gz) + origin.y < lowest) { why = "water above the ground somewhere"; return false; }
                    }
            }
            catch
            {
                why = "heightmap not built yet";
                return false;
            }
            why = "buried";
            return true;
        }

        private static void SaySize(Bounds b, int width, float scale)
        {
            string key = "" + b.size.x.ToString("0.0") + "x" + b.size.z.ToString("0.0") + "/" + width + "x" + scale.ToString("0.##");
            // At most 8 distinct geometry lines are logged per session; the set is never cleared.
            if (s_sizesSaid.Count >= 8 || !s_sizesSaid.Add(key)) return;
            EasyBakeLog.Say(Verify != null && Verify.Value,
                $"[WaterHide] tile geometry: water {b.size.x:0.0} x {b.size.z:0.0} m over a heightmap of {width} x {scale:0.##} m = {width * scale:0.0} m (overhang {(b.size.x - width * scale) * 0.5f:0.00} m a side, clamped)");
        }

        /// <summary>VERIFY only: distrust the model. Four downward raycasts against the <c>terrain</c>
        /// layer at random points in the tile's box; "FALSE HIDE" if the ground found is less than 0.5 m
        /// above the water surface.</summary>
        private static void CheckWithRays(Tile t)
        {
            // The layer mask is looked up once and cached.
            if (s_terrainMask < 0) s_terrainMask = LayerMask.GetMask("terrain");
            Bounds b = t.Renderer.bounds;
            float surface = t.Volume.gameObject.transform.position.y + t.Volume.m_surfaceOffset;
            for (int i = 0; i < 4; i++)
            {
                // Rays start 200 m above the surface and run 400 m, so they reach 200 m below it.
                // A ray that misses is not counted as a false hide.
                Vector3 p = new Vector3(Random.Range(b.min.x, b.max.x), surface + 200f, Random.Range(b.min.z, b.max.z));
                w_raycasts++; s_totalRays++;
                if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 400f, s_terrainMask) && hit.point.y < surface + 0.5f)
                {
                    w_falseHides++; s_totalFalse++;
                    EasyBakeLog.Say(true, $"[WaterHide] FALSE HIDE: ground at {hit.point.y:0.00} m below water {surface:0.00} m at ({hit.point.x:0}, {hit.point.z:0}) on a tile judged buried");
                }
            }
        }

        private static void ShowAll()
        {
            for (int i = 0; i < s_order.Count; i++)
            {
                Tile t = s_order[i];
                if (t.Hidden && t.Renderer != null) { t.Renderer.forceRenderingOff = t.PriorForceOff; t.Hidden = false; }
            }
        }

        private static void ReleaseAll()
        {
            ShowAll();
            for (int i = s_hookList.Count - 1; i >= 0; i--)
            {
                Hook h = s_hookList[i];
                // Detaches every hook regardless of Users, since all tiles are dropped together.
                if (h.Hm != null) { try { h.Hm.m_clearConnectedWearNTearCache -= h.Fwd; } catch { } s_hooks.Remove(h.Hm); }
            }
            s_hookList.Clear();
            s_tiles.Clear();
            s_order.Clear();
        }

        private static void Say(string state)
        {
            // Logs only when the state text changes, not every tick.
            if (state == s_state) return;
            s_state = state;
            EasyBakeLog.Info("[WaterHide] " + state);
        }

        private static void Census(bool on, bool verify)
        {
            // The census shares the 30 s BackstopSeconds period, which matches the "30 s" in the
            // message.
            s_nextCensus = Time.unscaledTime + BackstopSeconds;
            if (verify || EasyBakeLog.DebugOn())
            {
                int would = 0, hidden = 0;
                for (int i = 0; i < s_order.Count; i++) { if (s_order[i].WouldHide) would++; if (s_order[i].Hidden) hidden++; }
                EasyBakeLog.Say(verify,
                    $"[WaterHide] 30 s: {s_order.Count} zone water tile(s), {would} buried, {hidden} hidden now; "
                    + $"tests {w_tests} (new {w_byNew}, terrain change {w_byTerrain}, backstop {w_byBackstop}); "
                    + $"decisions: buried {w_whyBuried}, water above the ground {w_whyAbove}, reaches past its heightmap {w_whyPast}, heightmap not built {w_whyNotBuilt}, vetoed {w_vetoed}, other {w_whyOther}; "
                    + $"hides {w_hides}, shows {w_shows}, {s_hookList.Count} heightmap hook(s)"
                    + (verify ? $"; VERIFY: {w_raycasts} ground ray(s), FALSE HIDES {w_falseHides} (session: {s_totalRays} ray(s), {s_totalFalse} false hide(s))" : ""));
            }
            // Counters reset every period even when nothing is logged, so each report covers one
            // period.
            w_tests = w_byNew = w_byTerrain = w_byBackstop = w_hides = w_shows = w_vetoed = 0;
            w_whyBuried = w_whyPast = w_whyAbove = w_whyNotBuilt = w_whyOther = 0;
            w_falseHides = w_raycasts = 0;
        }
    }
}
