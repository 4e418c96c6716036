/*
 * Fits each zone water tile's renderer culling box to a slab as tall as its waves can reach, and
 * hides far-off sign writing by disabling the sign's world-space canvas. Both are driven by a
 * per-frame Tick that reads its config keys on every call and undoes its own changes when they are
 * turned off. WaterTightBounds keeps a map of water volumes to tracked tiles, rescanned every 0.5
 * s; Sync writes or resets each box, and optional counts compare light overlaps and sampled wave
 * heights against the slab. SignTextCull collects signs as they wake and checks one eighth of them
 * per Tick, with a 2 m gap between the distances that show and hide writing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    // Each zone water tile's culling box is cut down to the height its wave surface can reach, so pixel lights above the water no longer overlap it. Verify counts light-on-tile overlaps with the stock box and the tight one, and samples the real wave height against the tight box. Dedicated servers (no graphics device) are left alone.
    internal static class WaterTightBounds
    {
        /// <summary>
        /// Both keys are read on every Tick, so switching them at runtime takes effect on the next
        /// frame.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Verify;

        /// <summary>
        /// Volumes that are not zone tiles are stored with a null value, so they are tested only
        /// once; s_order holds the same non-null tiles in a list so the wave check can walk them by
        /// index.
        /// </summary>
        private static readonly Dictionary<WaterVolume, Tile> s_tiles = new Dictionary<WaterVolume, Tile>();
        private static readonly List<Tile> s_order = new List<Tile>();
        /// <summary>
        /// Reused scratch list of keys to drop, since the dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<WaterVolume> s_gone = new List<WaterVolume>();
        private static int s_stamp;                              // belongs to Tick()'s scan
        // Pixel lights are gathered once per MODEL check (GetLights per light type), not per tile.
        private static readonly List<Light> s_lights = new List<Light>(64);
        private static readonly LightType[] s_lightTypes = { LightType.Point, LightType.Spot };
        /// <summary>
        /// Index into s_order of the tile whose waves are sampled next.
        /// </summary>
        private static int s_rr;                                 // round-robin wave check
        private static float s_nextScan;
        private static float s_nextCount;
        private static float s_nextWave;
        private static float s_nextCensus;
        private static string s_state = "";                      // the last state line logged
        private static bool s_wasActive;

        private sealed class Tile
        {
            public WaterVolume Volume;
            public MeshRenderer Renderer;
            /// <summary>
            /// False means the renderer has its own box, so only tiles with this set need
            /// ResetLocalBounds when given back.
            /// </summary>
            public bool Applied;                                 // our slab is on, and the game's is off
            public int Seen;                                     // stamp of the scan that found it
            /// <summary>
            /// Compared with a newly computed slab so the renderer's box is written only when it
            /// moves.
            /// </summary>
            public Bounds Last;                                  // the slab Sync wrote last
        }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = EbmConfigMove.Bind(cfg, "41 - Water Performance", "WaterTightTileBounds", true,
                "Each water tile's culling box is made as tall as its waves can really reach instead of 20 m, so torches and lamps above the water that cannot light it no longer make the game draw that tile again for them. Same water look. (Tiles split by WaterSplitLitTiles keep their pieces' own boxes, so it does nothing on those.) Off = as before.");
            Verify = EbmConfigMove.Bind(cfg, "90 - Debugging", "WaterTightTileBoundsVerify", false,
                "Test twin of WaterTightTileBounds: nothing is changed; the log counts torch-on-water overlaps with today's box and the tight one, and checks the real wave height against the tight box (TOO TIGHT must be 0). Off = no test.");
        }

        /// <summary>
        /// Called every frame; scan, counts, wave check and census each run on their own
        /// unscaled-time timer.
        /// </summary>
        internal static void Tick()
        {
            // Checked on every call rather than cached, so both keys are forced off on a machine
            // without a graphics device.
            bool dedicated = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;   // no graphics device: dedicated server
            bool apply = !dedicated && Enabled != null && Enabled.Value;
            bool verify = !dedicated && Verify != null && Verify.Value;
            if (!apply && !verify)
            {
                // Puts every game box back and forgets all tiles, so a later activation starts
                // from a fresh scan.
                if (s_wasActive) ReleaseAll();
                s_wasActive = false;
                Say(dedicated ? "off (no graphics: dedicated server)" :
                    "off (WaterTightTileBounds and its Verify are off)");
                return;
            }
            s_wasActive = true;
            Say(apply ? (verify ? "on + VERIFY counts" : "on (water tile boxes = their wave slab)") :
                "VERIFY (nothing changed; torch overlaps and wave heights counted)");

            float now = Time.unscaledTime;
            // When Verify is on, Scan is passed false, so tiles keep or get back their own boxes
            // while the comparison runs.
            if (now >= s_nextScan) { s_nextScan = now + 0.5f; Scan(apply && !verify); }

            bool talk = verify || EasyBakeLog.DebugOn();
            if (talk && now >= s_nextCount) { s_nextCount = now + 1f; CountPairs(); }
            // Samples one tile every 2 s; s_rr moves before use, so with 3 tiles the order is 1,
            // 2, 0, 1 and so on.
            if (talk && now >= s_nextWave && s_order.Count > 0)
            {
                s_nextWave = now + 2f;
                s_rr = (s_rr + 1) % s_order.Count;
                CheckWaves(s_order[s_rr]);
            }

            // s_nextCensus starts at 0, so the first census comes on the first active Tick and
            // includes the CountPairs run just before it.
            if (now >= s_nextCensus) Census(verify);
        }

        // ----- the tiles: found, kept, given back -----

        private static void Scan(bool apply)
        {
            List<WaterVolume> volumes = WaterVolume.Instances;
            // Each scan gets a new stamp; a tile still carrying an older stamp afterwards has left
            // WaterVolume.Instances.
            int stamp = ++s_stamp;
            if (volumes != null)
                for (int i = 0; i < volumes.Count; i++)
                {
                    WaterVolume v = volumes[i];
                    if (v == null) continue;
                    if (s_tiles.TryGetValue(v, out Tile have))
                    {
                        if (have != null) { have.Seen = stamp; Sync(have, apply); }
                        continue;
                    }
                    // WaterHideBuried.IsZoneTile is asked only once per volume, because the null
                    // entry short-circuits at the TryGetValue above.
                    if (!WaterHideBuried.IsZoneTile(v)) { s_tiles[v] = null; continue; }   // not one of ours: remember, never look deeper
                    Tile t = new Tile { Volume = v, Renderer = v.m_waterSurface, Seen = stamp };
                    s_tiles[v] = t;
                    s_order.Add(t);
                    Sync(t, apply);
                }
            s_gone.Clear();
            // Drops keys whose volume is destroyed, and tiles whose renderer is destroyed or which
            // were not found this scan; null (non-zone) entries go only when their volume is
            // destroyed.
            foreach (KeyValuePair<WaterVolume, Tile> p in s_tiles)
                if (p.Key == null || p.Value != null && (p.Value.Renderer == null || p.Value.Seen != stamp))
                    s_gone.Add(p.Key);
            for (int i = 0; i < s_gone.Count; i++)
            {
                if (s_tiles.TryGetValue(s_gone[i], out Tile t) && t != null)
                {
                    // A tile whose renderer is still alive gets its own box back before being
                    // forgotten.
                    if (t.Applied && t.Renderer != null) t.Renderer.ResetLocalBounds();     // give it its own box back
                    s_order.Remove(t);
                }
                s_tiles.Remove(s_gone[i]);
            }
        }

        // X/Z from the piece's mesh box; Y from the wave depth around the surface offset, in the renderer's local space.
        private static Bounds SlabLocal(Tile t) { return SlabLocal(t.Volume, t.Renderer); }
        internal static Bounds SlabWorld(WaterVolume v, MeshRenderer r) { return WorldBounds(r.transform.localToWorldMatrix, SlabLocal(v, r)); }
        /// <summary>
        /// Worked example: with WaveDepth01 = 0.5, m_surfaceOffset = 30 and a Y scale of 1, the
        /// slab spans 30 - 2.83 = 27.17 to 30 + 9.82 = 39.82; at a scale of 2 both ends are halved,
        /// since localBounds lives in the renderer's local space.
        /// </summary>
        private static Bounds SlabLocal(WaterVolume v, MeshRenderer r)
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Bounds mb = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : r.localBounds;
            // The 0.0001 floor keeps the division below from blowing up when the Y scale is zero.
            float ly = Mathf.Max(0.0001f, Mathf.Abs(r.transform.lossyScale.y));
            float d = WaterHideBuried.WaveDepth01(v);
            float yMin = (v.m_surfaceOffset - (4.66f * d + 0.5f)) / ly;
            float yMax = (v.m_surfaceOffset + (18.64f * d + 0.5f)) / ly;
            Bounds slab = default(Bounds);
            slab.SetMinMax(
                new Vector3(mb.min.x, yMin, mb.min.z),
                new Vector3(mb.max.x, yMax, mb.max.z));
            return slab;
        }

        private static void Sync(Tile t, bool apply)
        {
            if (t.Renderer == null) return;
            if (apply)
            {
                Bounds b = SlabLocal(t);
                // The first apply always writes; after that, only a change in the slab's corners
                // causes a new write.
                if (!t.Applied || b.min != t.Last.min || b.max != t.Last.max)
                {
                    t.Renderer.localBounds = b;      // the renderer's own culling box
                    t.Last = b;
                }
                t.Applied = true;
            }
            else if (t.Applied)
            {
                // Runs only for tiles this code changed, so a renderer whose box was never set is
                // left untouched.
                t.Renderer.ResetLocalBounds();       // back to the mesh's own bounds
                t.Applied = false;
            }
        }

        // ----- the model: torch-on-tile overlaps, today's box vs this one -----

        private static void CountPairs()
        {
            // Lights are rebuilt on each count; the list is kept after this call, and Census
            // reports its size.
            s_lights.Clear();
            int mask = 4;
            for (int type = 0; type < s_lightTypes.Length; type++)
            {
                Light[] ls = Light.GetLights(s_lightTypes[type], mask);
                for (int i = 0; i < ls.Length; i++)
                {
                    Light l = ls[i];
                    // Inactive, zero-intensity and ForceVertex lights are left out, so only pixel
                    // lights are counted.
                    if (l != null && l.isActiveAndEnabled && l.intensity > 0f && l.renderMode != LightRenderMode.ForceVertex)
                        s_lights.Add(l);
                }
            }
            int before = 0, after = 0;
            for (int i = 0; i < s_order.Count; i++)
            {
                Tile t = s_order[i];
                if (t.Renderer == null || !t.Renderer.enabled || t.Renderer.forceRenderingOff) continue;
                Transform tr = t.Renderer.transform;
                MeshFilter mf = t.Renderer.GetComponent<MeshFilter>();
                // The before box is the mesh bounds carried into world space, or the renderer's
                // current bounds when there is no mesh.
                Bounds ownB = (mf != null && mf.sharedMesh != null)
                    ? WorldBounds(tr.localToWorldMatrix, mf.sharedMesh.bounds) : t.Renderer.bounds;
                Bounds slabB = WorldBounds(tr.localToWorldMatrix, SlabLocal(t));
                for (int k = 0; k < s_lights.Count; k++)
                {
                    Vector3 p = s_lights[k].transform.position;
                    float r = s_lights[k].range;
                    // A light counts against a box when the box's nearest point to the light lies
                    // within its range; e.g. range 8 with the nearest point 6 m away counts, 9 m
                    // does not.
                    if ((ownB.ClosestPoint(p) - p).sqrMagnitude <= r * r) before++;          // range-only count
                    if ((slabB.ClosestPoint(p) - p).sqrMagnitude <= r * r) after++;
                }
            }
            // Totals add up across runs, and Census divides them by s_countRuns to get a per-check
            // average.
            s_pairsBefore += before; s_pairsAfter += after; s_countRuns++;
        }


        // ----- the code check: the real wave height against the box we would use -----

        private static void CheckWaves(Tile t)
        {
            if (t.Renderer == null || t.Volume == null) return;
            Bounds box = WorldBounds(t.Renderer.transform.localToWorldMatrix, SlabLocal(t));
            // Only X and Z are taken from the renderer's world bounds; sample points sit at 10%,
            // 50% and 90% across each, nine per tile.
            Bounds xz = t.Renderer.bounds;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 p = new Vector3(Mathf.Lerp(xz.min.x, xz.max.x, 0.1f + 0.4f * i), 0f,
                                            Mathf.Lerp(xz.min.z, xz.max.z, 0.1f + 0.4f * j));
                    float wh;
                    // A sample that throws is skipped and does not count toward s_waveSamples.
                    try { wh = t.Volume.GetWaterSurface(p, 1f); }
                    catch { continue; }
                    s_waveSamples++;
                    // Any wave height above or below the slab is counted as TOO TIGHT; it is
                    // logged at once when Verify is on.
                    if (wh > box.max.y || wh < box.min.y)
                    {
                        s_tooTight++;
                        EasyBakeLog.Say(Verify != null && Verify.Value,
                            $"[WaterBounds] TOO TIGHT: wave surface {wh:0.00} m outside the slab {box.min.y:0.00}..{box.max.y:0.00} m at ({p.x:0}, {p.z:0})");
                    }
                }
        }

        /// <summary>
        /// Gives the world-axis box that encloses a local box after transforming it: each world
        /// extent is the sum of the absolute parts of the three moved local extents.
        /// </summary>
        private static Bounds WorldBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 ex = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ey = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 ez = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            // Example: turning 90 degrees about Y moves local extents (5, 1, 2) to world (2, 1,
            // 5), as X and Z swap.
            return new Bounds(c, 2f * new Vector3(Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                                                  Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                                                  Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z)));
        }

        /// <summary>
        /// Resets only tiles whose box was applied, then clears both collections, including the
        /// null markers for non-zone volumes.
        /// </summary>
        private static void ReleaseAll()
        {
            for (int i = 0; i < s_order.Count; i++)
                if (s_order[i].Applied && s_order[i].Renderer != null) s_order[i].Renderer.ResetLocalBounds();
            s_order.Clear();
            s_tiles.Clear();
        }

        /// <summary>
        /// Logs only when the state text changes, so the per-frame calls in Tick do not fill the
        /// log.
        /// </summary>
        private static void Say(string state)
        {
            if (state == s_state) return;
            s_state = state;
            EasyBakeLog.Info("[WaterBounds] " + state);
        }

        /// <summary>
        /// Census reads these counts and clears them every 30 s.
        /// </summary>
        private static int s_countRuns, s_pairsBefore, s_pairsAfter, s_waveSamples, s_tooTight;

        private static void Census(bool verify)
        {
            s_nextCensus = Time.unscaledTime + 30f;
            // Logs nothing when no CountPairs ran in the window, so there is no division by zero.
            if ((verify || EasyBakeLog.DebugOn()) && s_countRuns > 0)
            {
                float n = s_countRuns;
                EasyBakeLog.Say(verify, $"[WaterBounds] 30 s: {s_order.Count} zone water tile(s); " +
                    $"MODEL torch-on-tile overlaps per check: today's box {s_pairsBefore / n:0.0} -> wave slab {s_pairsAfter / n:0.0} " +
                    $"({s_lights.Count} pixel light(s) on the water layer); " +
                    $"wave check: {s_waveSamples} sample(s), TOO TIGHT {s_tooTight}");
            }
            // Cleared even when nothing was logged, so each report covers only its own 30 s.
            s_tooTight = s_waveSamples = s_countRuns = s_pairsAfter = s_pairsBefore = 0;
        }
    }

    // ---------------------------------------------------------------
    // Sign writing farther than SignTextDrawM is hidden by disabling the sign's world-space canvas; it is shown again when the camera comes within DrawM. The sign board itself is never touched. A debug census runs every 30 s; Verify warns about any hidden writing found within DrawM.
    internal static class SignTextCull
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<bool> Verify;
        internal static ConfigEntry<float> DrawM;

        /// <summary>
        /// Writing is hidden only beyond DrawM + 2 m and shown again within DrawM; with DrawM 30, a
        /// sign between 30 and 32 m keeps whatever state it has.
        /// </summary>
        private const float HysteresisM = 2f;
        private const float ReportSeconds = 30f;
        /// <summary>
        /// Each Tick checks one of this many slices of the entry list, so every sign is looked at
        /// once every 8 Ticks or fewer.
        /// </summary>
        private const int Slices = 8;

        private sealed class Entry
        {
            public Sign Sign;
            public Canvas Canvas;
            public Transform Text;                        // where the distance is measured from: the canvas' own transform
            /// <summary>
            /// Set only when this code disabled the canvas; canvases that are already disabled are
            /// never marked, so they are never turned on here.
            /// </summary>
            public bool HiddenByUs;
        }

        private static readonly List<Entry> s_entries = new List<Entry>();
        private static readonly Vector3[] s_corners = new Vector3[4];
        private static int s_cursor;
        /// <summary>
        /// Counts of hide and show changes, cleared by each 30 s report.
        /// </summary>
        private static int c_hid, c_shown;                // 30 s window counts
        private static float s_nextReport;

        internal static void Bind(ConfigFile config)
        {
            On = EbmConfigMove.Bind(config, "22 - Performance - Grass, Stands And Signs", "SignTextCull", true,
                "Writing on signs farther away than SignTextDrawM is not drawn (too small to read there); it appears again as you come closer. The sign board itself always shows. Off = every sign's writing is drawn at any distance, as before.");
            DrawM = EbmConfigMove.Bind(config, "22 - Performance - Grass, Stands And Signs", "SignTextDrawM", 30f,
                new ConfigDescription("Sign writing closer than this many metres is always drawn exactly as the game draws it.",
                    new AcceptableValueRange<float>(5f, 200f)));
            Verify = EbmConfigMove.Bind(config, "90 - Debugging", "SignTextCullVerify", false,
                "Every 30 s, checks that no sign within SignTextDrawM has its writing hidden; any found are named in a warning.");
            // Turning the key off shows everything right away, even before the next Tick.
            On.SettingChanged += delegate { if (!On.Value) ShowAll("key turned off"); };
        }

        /// <summary>Key on and a graphics device present (dedicated servers have none).</summary>
        private static bool Wanted { get { return On != null && On.Value && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; } }

        // A sign's writing: a WorldSpace Canvas under the Sign's own transform.
        private static void Register(Sign sign)
        {
            // The search includes inactive children; a canvas that is not world space, or sits
            // outside the sign's own hierarchy, is not registered.
            Canvas canvas = sign.GetComponentInChildren<Canvas>(true);
            if (canvas == null || canvas.renderMode != RenderMode.WorldSpace) return;
            if (!canvas.transform.IsChildOf(sign.transform)) return;
            s_entries.Add(new Entry { Sign = sign, Canvas = canvas, Text = canvas.transform });
        }

        /// <summary>
        /// Signs register as they wake, so entries exist only for signs created after this patch is
        /// in place.
        /// </summary>
        [HarmonyPatch(typeof(Sign), "Awake")]
        private static class SignAwake
        {
            /// <summary>
            /// Failures are logged at debug level and swallowed so a sign's Awake is never broken;
            /// nothing registers without a graphics device.
            /// </summary>
            private static void Postfix(Sign __instance)
            {
                try { if (__instance != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) Register(__instance); }
                catch (Exception e) { EasyBakeLog.Debug("[SignText] register skipped: " + e.Message); }
            }
        }

        internal static void Tick()
        {
            if (s_entries.Count == 0) return;             // no sign registered yet
            // Runs every frame while the key is off; ShowAll does nothing once no entry is still
            // marked hidden.
            if (!Wanted) { ShowAll("key off"); return; }
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;                      // no camera yet: change nothing
            Vector3 eye = cam.transform.position;
            float drawM = DrawM.Value, hideM = drawM + HysteresisM;
            float drawSq = drawM * drawM, hideSq = hideM * hideM;
            int n = s_entries.Count;
            // Worked example: 20 signs give a step of 3, so the cursor goes 0, 3, ..., 18; the
            // call starting at 18 ends at 20 and wraps the cursor to 0, a cycle of 7 calls.
            int step = (n + Slices - 1) / Slices;         // each call checks one of 8 slices of the list
            if (s_cursor >= n) s_cursor = 0;
            int end = Mathf.Min(n, s_cursor + step);
            for (int i = s_cursor; i < end; i++)
            {
                Entry e = s_entries[i];
                // Swap-remove: the last entry moves into slot i and i is stepped back so that
                // entry is checked now; end is clamped as the list shrinks.
                if (e.Sign == null || e.Canvas == null)   // destroyed: drop, no allocation
                { s_entries[i] = s_entries[n - 1]; s_entries.RemoveAt(n - 1); n--; end = Mathf.Min(end, n); i--; continue; }
                float d2 = (e.Text.position - eye).sqrMagnitude;
                // Distance is taken from the canvas transform position, not from its corners.
                if (e.HiddenByUs)
                {
                    if (d2 <= drawSq) { e.HiddenByUs = false; e.Canvas.enabled = true; c_shown++; }   // shown back only because of DrawM
                }
                else if (d2 > hideSq && e.Canvas.enabled)
                { e.HiddenByUs = true; e.Canvas.enabled = false; c_hid++; }
            }
            // When the slice reaches the end of the list, the next call starts again at 0.
            s_cursor = end >= n ? 0 : end;
            Report(eye);
        }

        /// <summary>
        /// Only entries marked hidden are touched; one whose canvas is destroyed is unmarked but
        /// not counted as shown.
        /// </summary>
        private static void ShowAll(string why)
        {
            int shown = 0;
            for (int i = 0; i < s_entries.Count; i++)
            {
                Entry e = s_entries[i];
                if (e.HiddenByUs) { e.HiddenByUs = false; if (e.Canvas != null) { e.Canvas.enabled = true; shown++; } }
            }
            if (shown > 0) EasyBakeLog.Info($"[SignText] {shown} sign text(s) shown again ({why})");
        }

        private static void Report(Vector3 eye)
        {
            // Uses realtimeSinceStartup, so the 30 s window is not affected by time scale.
            float now = Time.realtimeSinceStartup;
            if (now < s_nextReport) return;
            s_nextReport = now + ReportSeconds;
            int hidden = 0;
            for (int i = 0; i < s_entries.Count; i++) if (s_entries[i].HiddenByUs) hidden++;
            // The drawn count is everything not hidden, so it also includes signs whose canvas the
            // game disabled.
            if (EasyBakeLog.DebugOn())
                EasyBakeLog.Debug($"[SignText] last 30 s: {s_entries.Count} sign(s) known, writing drawn on {s_entries.Count - hidden}, hidden on {hidden} (farther than {DrawM.Value:F0} m); {c_hid} hidden / {c_shown} shown again this window");
            c_hid = c_shown = 0;
            if (Verify != null && Verify.Value) VerifyNow(eye);
        }

        // The check: nothing hidden may be within DrawM less 1.5 m, measured to the canvas centre or its nearest corner.
        private static void VerifyNow(Vector3 eye)
        {
            // With DrawM 30 the limit is 28.5 m; the Max keeps it at 0 for small DrawM values.
            float cut = Mathf.Max(0f, DrawM.Value - 1.5f), cut2 = cut * cut;
            int hidden = 0, bad = 0; string firstBad = null;
            for (int i = 0; i < s_entries.Count; i++)
            {
                Entry e = s_entries[i];
                if (e.Sign == null || e.Canvas == null || !e.HiddenByUs) continue;
                hidden++;
                RectTransform rt = e.Canvas.transform as RectTransform;
                // Uses the nearest of the centre and the four world corners, since a large
                // canvas's edge can be much closer than the centre Tick measures from.
                float best = (e.Text.position - eye).sqrMagnitude;
                if (rt != null)
                {
                    rt.GetWorldCorners(s_corners);
                    for (int j = 0; j < 4; j++) best = Mathf.Min(best, (s_corners[j] - eye).sqrMagnitude);
                }
                // Every offender is counted, but only the first one is named in the warning.
                if (best < cut2)
                {
                    bad++;
                    if (firstBad == null) firstBad = $"{Utils.GetPrefabName(e.Sign.gameObject)} at {e.Sign.transform.position:F0} ({Mathf.Sqrt(best):F1} m)";
                }
            }
            if (bad == 0)
                EasyBakeLog.Info($"[SignText] verify: {hidden} hidden sign text(s), none within {cut:F1} m");
            else
                EasyBakeLog.Warn($"[SignText] verify: {bad} of {hidden} hidden sign text(s) are within {cut:F1} m by their nearest corner, first: {firstBad}");
        }
    }
}
