/*
 * Keeps a table of distant light sources and redraws them every tenth of a second as billboard
 * particles of one particle system. Tick drives each step in a fixed order. First an incremental
 * spiral scan of zones around the player records the objects whose prefab FarLightKinds knows. A
 * once-a-second pass then decides which of them burn, and Draw turns burning records beyond each
 * kind's LodDistance into particles. The table is saved to and reloaded from FarCache, so lights
 * seen in earlier sessions stay known. All of this shares static state, which Clear(true) resets
 * when the world closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
    // Distant fires / torches / lamps drawn as glows placed on their real light
    // sources, beyond where those really reach, fading with distance, dimmed by
    // fog, ramping up as day ends. One particle system, refilled ten times a
    // second.
    internal static class FarLights
    {
        /// <summary>
        /// Upper bound on glows drawn at once: it sizes both the particle buffer and the particle
        /// system's maxParticles, and when more candidates qualify only the nearest this many are
        /// kept.
        /// </summary>
        private const int MaxDrawn = 512;
        /// <summary>
        /// SaveCache writes at most this many records, nearest to the player first.
        /// </summary>
        private const int MaxCached = 4096;
        /// <summary>
        /// Written as the first int of the cache blob; LoadCache ignores any blob whose first int
        /// differs.
        /// </summary>
        private const int CacheFormat = 1;
        /// <summary>
        /// Zone edge in metres, used to turn the draw distance into a spiral radius in zones; with
        /// 2500 m that gives ceil(39.06) + 1 = 41 zones.
        /// </summary>
        private const float SectorSize = 64f;
        /// <summary>
        /// Scan time allowed per Tick before the sweep pauses; it is checked after each whole
        /// sector, so one busy sector can run past it.
        /// </summary>
        private const float ScanBudgetMs = 0.2f;
        /// <summary>
        /// Smallest on-screen size, in pixels, a glow is drawn at; smaller glows are enlarged to
        /// this and dimmed instead.
        /// </summary>
        private const float MinPixels = 2.5f;
        private const string CacheBucket = "far-lights";

        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<float> s_falloff;
        private static ConfigEntry<float> s_maxDistance;
        private static bool s_bound;
        private static bool s_saidOn;
        private static bool s_saidNoMaterial;
        /// <summary>
        /// Spiral offsets for the current radius, plus the sweep's position in them and the zone
        /// the sweep is centred on; a sweep keeps its centre until it ends, even if the player
        /// moves.
        /// </summary>
        private static Vector2Int[] s_offsets;
        private static int s_scanIndex;
        private static Vector2s s_scanCentre;
        private static bool s_scanning;
        private static GameObject s_go;
        private static ParticleSystem s_ps;
        private static ParticleSystem.Particle[] s_parts;
        /// <summary>
        /// Next unscaled times for drawing, burn checks, saving and the 30 s report.
        /// </summary>
        private static float s_nextDraw;
        private static float s_nextBurn;
        private static float s_nextSave;
        private static float s_nextLog;
        /// <summary>
        /// Set when records are added, moved or removed, or when their fire state changes;
        /// SaveCache only runs while it is set.
        /// </summary>
        private static bool s_dirty;
        private static bool s_cacheAsked;
        private static int s_drawn;
        private static int s_burningCount;
        private static int s_cacheLoaded;
        /// <summary>
        /// Stopwatch ticks summed since the last report, split into the scan and everything after
        /// it.
        /// </summary>
        private static long s_scanTicks;
        private static long s_drawTicks;
        /// <summary>
        /// Diagnostic counts from RealLit and Draw, reset by each Report.
        /// </summary>
        private static int p_litHidden;
        private static int p_liveAnchored;
        private static int p_noLight;
        private static int p_floorHidden;
        private static ConfigEntry<bool> s_sleepByDay;
        private static bool s_asleep;
        private static int s_sleptFrames;

        /// <summary>
        /// Every light known in this world, whether seen in a scan or only read from the cache,
        /// keyed by the object's id.
        /// </summary>
        private static readonly Dictionary<ZDOID, Rec> s_recs = new Dictionary<ZDOID, Rec>();
        /// <summary>
        /// -1 never equals a real radius, so the first Scan always builds the offsets.
        /// </summary>
        private static int s_offsetsRadius = -1;
        /// <summary>
        /// Incremented at the start of each sweep, and each record scanned in that sweep carries
        /// the same number. Records read from the cache keep 0, so they never match a sweep.
        /// </summary>
        private static int s_sweep = 1;
        private static readonly List<ZDO> s_tmp = new List<ZDO>();
        /// <summary>
        /// Keys of sectors that returned at least one object during the current sweep; EndSweep
        /// only removes lights from these.
        /// </summary>
        private static readonly HashSet<long> s_nonEmpty = new HashSet<long>();
        /// <summary>
        /// Squared distance and record of each glow that may be drawn this frame, reused between
        /// draws.
        /// </summary>
        private static readonly List<KeyValuePair<float, Rec>> s_near = new List<KeyValuePair<float, Rec>>();

        /// <summary>
        /// True only after Initialize has bound the setting, the setting is on, and FarRendering
        /// reports on.
        /// </summary>
        public static bool Enabled =>
            s_enabled != null && s_enabled.Value && FarRendering.On;

        internal static void Initialize(ConfigFile config)
        {
            // Second and later calls do nothing, so the settings and event handlers are bound
            // once.
            if (s_bound || config == null)
            {
                return;
            }
            s_bound = true;
            s_enabled = EbmConfigMove.Bind(config, "03 - Far Rendering", "Far Lights", false,
                "At night, draws distant fires, torches and lamps as glows beyond where their real light reaches (fires only while they have fuel; workshops stay dark). Hidden by fog and by terrain or buildings in front of them. Needs Far Rendering on.");
            s_falloff = EbmConfigMove.Bind(config, "07 - Far Lights", "Falloff", 1f,
                new ConfigDescription("How fast distant glows fade with distance: higher = they fade sooner, lower = they carry further.",
                    new AcceptableValueRange<float>(0.25f, 4f)));
            s_maxDistance = EbmConfigMove.Bind(config, "07 - Far Lights", "Max distance", 2500f,
                new ConfigDescription("The furthest a glow is drawn, in metres.",
                    new AcceptableValueRange<float>(300f, 6000f)));
            s_sleepByDay = EbmConfigMove.Bind(config, "07 - Far Lights", "Sleep By Day", true,
                "In full daylight (when no distant glow can be drawn) the far-light scan pauses, and resumes ahead of dusk. Same picture, less work by day.");

            // Turning the feature off only empties the drawn glows. The records stay, and Tick
            // simply stops updating them while disabled.
            s_enabled.SettingChanged += (_, __) =>
            {
                if (!Enabled)
                {
                    Clear(false);
                }
            };
            FarRendering.Changed += () =>
            {
                if (!Enabled)
                {
                    Clear(false);
                }
            };
            // A closed world forgets every record. A newly ready cache clears s_cacheAsked, so
            // Tick reads this world's saved lights again.
            EbmFarWorldEvents.WorldClosed += () => Clear(true);
            FarCache.OnWorldReady += () => s_cacheAsked = false;
            FarRunner.Register("FarLights", Tick, null, false);
        }

        /// <summary>
        /// Runs the per-frame work in order: prerequisites, one-time drawer setup and log line, the
        /// cache load, then the scan, a burn check each second, a draw every 0.1 s, a save every 60
        /// s while something changed, and the 30 s report. An early return on a missing
        /// prerequisite leaves all timers and records untouched, so work resumes where it stopped.
        /// </summary>
        private static void Tick()
        {
            if (!Enabled)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null)
            {
                return;
            }
            // Without light kinds no prefab can be matched, so nothing else runs until Build
            // succeeds.
            if (!FarLightKinds.Build())
            {
                return;
            }
            // MakeDrawer is retried on every Tick until it finds a material.
            if (s_ps == null && !MakeDrawer())
            {
                return;
            }
            if (!s_saidOn)
            {
                s_saidOn = true;
                EasyBakeLog.Info(string.Format("[FarLights] on: {0} glow kind(s), material {1}, ",
                        FarLightKinds.Count, s_ps.GetComponent<ParticleSystemRenderer>().sharedMaterial.name)
                    + string.Format("source {0}, max {1:0} m, falloff {2:0.##}",
                        ZNet.instance.IsServer() ? "host scan (every ZDO)" : "client ZDOs + far cache",
                        FarReach.Or(s_maxDistance.Value), s_falloff.Value));
            }
            // The cache is asked once per ready cache; OnWorldReady and Clear(true) reset the
            // flag.
            if (!s_cacheAsked && FarCache.Ready)
            {
                s_cacheAsked = true;
                LoadCache();
            }

            long start = Stopwatch.GetTimestamp();
            // Example: a day fraction of 0.5 lies between 0.31 and 0.62, so with Sleep By Day on
            // the sweep pauses. On waking, s_scanning is cleared so the next Scan starts a fresh
            // sweep around the player instead of resuming a stale one.
            bool sleep = SleepByDay && FullDay();
            if (sleep != s_asleep)
            {
                s_asleep = sleep;
                if (!sleep)
                {
                    s_scanning = false;
                }
                EasyBakeLog.Debug("[FarLights] " + (sleep ? "asleep for the day (no scan, no burn update)" : "awake for dusk: new sweep"));
            }
            if (sleep)
            {
                s_sleptFrames++;
            }
            else
            {
                Scan(player.transform.position);
            }
            long scanned = Stopwatch.GetTimestamp();

            float now = Time.unscaledTime;
            if (!sleep && now >= s_nextBurn)
            {
                s_nextBurn = now + 1f;
                UpdateBurning();
            }
            // Draw still runs while asleep. Darkness is 0 for day fractions 0.3 to 0.7, which
            // covers the whole sleep window, so each of those draws just empties the glows.
            if (now >= s_nextDraw)
            {
                s_nextDraw = now + 0.1f;
                Draw(player);
            }
            // Saves at most once a minute and only when the table changed; the timer moves forward
            // only when a save happens.
            if (now >= s_nextSave && s_dirty && FarCache.Ready)
            {
                s_nextSave = now + 60f;
                SaveCache(player.transform.position);
            }
            long done = Stopwatch.GetTimestamp();
            // Scan time is the part before scanned; burn checks, drawing and saving all land in
            // the draw total.
            s_scanTicks += scanned - start;
            s_drawTicks += done - scanned;
            if (now >= s_nextLog)
            {
                s_nextLog = now + 30f;
                Report();
            }
        }

        /// <summary>
        /// Continues the current sweep from s_scanIndex, nearest zones first, and creates or
        /// refreshes a record for each object of a known light kind. It stops once the time budget
        /// is spent and resumes there on the next Tick. Only a sweep that reaches the last offset
        /// calls EndSweep, after which the next call starts a fresh sweep around the player's
        /// position.
        /// </summary>
        private static void Scan(Vector3 at)
        {
            int radius = Mathf.CeilToInt(FarReach.Or(s_maxDistance.Value) / SectorSize) + 1;
            // A changed reach rebuilds the spiral and abandons the sweep in progress, since its
            // index points into the old array.
            if (radius != s_offsetsRadius)
            {
                s_offsets = Spiral(radius);
                s_offsetsRadius = radius;
                s_scanning = false;
            }
            if (!s_scanning)
            {
                s_scanCentre = ZoneSystem.GetZone(at);
                s_scanIndex = 0;
                s_sweep++;
                s_nonEmpty.Clear();
                s_scanning = true;
            }

            // Budget in stopwatch ticks: at a frequency of 10,000,000 ticks per second, 0.2 ms is
            // 2000 ticks.
            long budget = (long)(ScanBudgetMs * Stopwatch.Frequency / 1000f);
            long start = Stopwatch.GetTimestamp();
            ZDOMan zdoMan = ZDOMan.instance;
            SimulationDistance area = new SimulationDistance(0, 0, false);
            while (s_scanIndex < s_offsets.Length)
            {
                Vector2Int offset = s_offsets[s_scanIndex++];
                Vector2s sector = new Vector2s(s_scanCentre.x + offset.x, s_scanCentre.y + offset.y);
                s_tmp.Clear();
                // Collects the objects held for this sector into s_tmp, cleared just before so
                // sectors don't mix.
                zdoMan.FindSectorObjects(sector, area, s_tmp, null);
                // A sector that returned objects is marked, so EndSweep can treat a light missing
                // from it as gone.
                if (s_tmp.Count > 0)
                {
                    s_nonEmpty.Add(SectorKey(sector.x, sector.y));
                }
                foreach (ZDO zdo in s_tmp)
                {
                    FarLightKinds.Kind kind;
                    if (zdo == null || !FarLightKinds.TryGet(zdo.GetPrefab(), out kind))
                    {
                        continue;
                    }
                    Rec rec;
                    if (!s_recs.TryGetValue(zdo.m_uid, out rec))
                    {
                        // A new record gets a phase derived from its id, so glows flicker out of
                        // step with each other but the same way in every session.
                        rec = new Rec { Kind = kind, Id = zdo.m_uid, Phase = Hash01(zdo.m_uid) * 6.283f };
                        s_recs[zdo.m_uid] = rec;
                        s_dirty = true;
                    }
                    Vector3 pos = zdo.GetPosition();
                    // Moves below 0.1 m (0.01 squared) are ignored, so tiny position changes do
                    // not mark the table for saving.
                    if ((pos - rec.Pos).sqrMagnitude > 0.01f)
                    {
                        rec.Pos = pos;
                        s_dirty = true;
                    }
                    // Rotation is always refreshed but, unlike position, not saved, so a rotation
                    // change alone never marks the table dirty.
                    rec.Rot = zdo.GetRotation();
                    Snapshot(rec, zdo);
                    rec.Live = true;
                    rec.Sweep = s_sweep;
                }
                if (Stopwatch.GetTimestamp() - start > budget)
                {
                    return;
                }
            }
            EndSweep();
        }

        /// <summary>
        /// Copies a fire's state, fuel and last-time values from its object into the record, so
        /// UpdateBurning can still judge it once the object is gone. Non-fire kinds keep their
        /// defaults. Missing values read as state 1, fuel 0 and time 0. The table is marked dirty
        /// only when state or time differ or fuel moves by more than 0.01.
        /// </summary>
        private static void Snapshot(Rec r, ZDO zdo)
        {
            if (!r.Kind.Fire)
            {
                return;
            }
            int state = zdo.GetInt(ZDOVars.s_state, 1);
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            long lastTicks = zdo.GetLong(ZDOVars.s_lastTime, 0L);
            if (state != r.State || Math.Abs(fuel - r.Fuel) > 0.01f || lastTicks != r.LastTicks)
            {
                r.State = state;
                r.Fuel = fuel;
                r.LastTicks = lastTicks;
                s_dirty = true;
            }
        }

        /// <summary>
        /// Settles the records this sweep did not touch. A record whose object still exists is kept
        /// and marked live. A record whose object is gone is removed only if its sector lies within
        /// the sweep's square and returned objects this sweep. Otherwise it is kept as not live, so
        /// cached lights far away or in empty areas survive. The square is wider than the spiral's
        /// circle, but sectors outside the circle were never scanned and so are never in
        /// s_nonEmpty.
        /// </summary>
        private static void EndSweep()
        {
            // Created only when something is removed. Removal happens after the loop, because the
            // dictionary is being enumerated.
            List<ZDOID> gone = null;
            foreach (KeyValuePair<ZDOID, Rec> pair in s_recs)
            {
                Rec rec = pair.Value;
                if (rec.Sweep == s_sweep)
                {
                    continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(rec.Id);
                rec.Live = zdo != null;
                if (zdo != null)
                {
                    continue;
                }
                Vector2s zone = ZoneSystem.GetZone(rec.Pos);
                if (Math.Abs(zone.x - s_scanCentre.x) <= s_offsetsRadius
                    && Math.Abs(zone.y - s_scanCentre.y) <= s_offsetsRadius
                    && s_nonEmpty.Contains(SectorKey(zone.x, zone.y)))
                {
                    if (gone == null)
                    {
                        gone = new List<ZDOID>();
                    }
                    gone.Add(pair.Key);
                }
            }
            if (gone != null)
            {
                foreach (ZDOID id in gone)
                {
                    s_recs.Remove(id);
                }
                s_dirty = true;
            }
            // Clearing s_scanning makes the next Scan start a new sweep around the player.
            s_scanning = false;
        }

        /// <summary>
        /// Packs two zone coordinates into one long, with x in the high 32 bits and y in the low
        /// 32. Casting y to uint first stops a negative y from sign-extending over x; for (-1, 2)
        /// the key is 0xFFFFFFFF00000002.
        /// </summary>
        private static long SectorKey(int x, int y)
        {
            return (long)x << 32 | (uint)y;
        }

        /// <summary>
        /// Returns every offset within a circle of the given radius, sorted by squared distance so
        /// sweeps work outwards from the centre. With radius 1 that is (0,0) followed by (±1,0) and
        /// (0,±1); corners such as (1,1) fall outside because 2 &gt; 1. The order among offsets at
        /// equal distance is not fixed.
        /// </summary>
        private static Vector2Int[] Spiral(int radius)
        {
            List<Vector2Int> offsets = new List<Vector2Int>((2 * radius + 1) * (2 * radius + 1));
            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    if (x * x + y * y <= radius * radius)
                    {
                        offsets.Add(new Vector2Int(x, y));
                    }
                }
            }
            offsets.Sort((a, b) => (a.x * a.x + a.y * a.y).CompareTo(b.x * b.x + b.y * b.y));
            return offsets.ToArray();
        }

        /// <summary>
        /// Mixes the id's two parts, keeps the low 16 bits and scales them into 0..1; callers
        /// multiply by 6.283 for a phase in radians. It only sets flicker phase, so two ids that
        /// land on the same value just flicker alike.
        /// </summary>
        private static float Hash01(ZDOID id)
        {
            return ((id.ID * 2654435761u ^ (uint)id.UserID) & 65535u) / 65535f;
        }

        /// <summary>
        /// Runs once a second while awake. Live records are refreshed from their object and judged
        /// on it at the current network time. Records whose object has gone become not live and,
        /// like cache-only records, are judged from their last snapshot of state, fuel and time.
        /// The burning count only feeds the report.
        /// </summary>
        private static void UpdateBurning()
        {
            DateTime now = ZNet.instance.GetTime();
            int burning = 0;
            foreach (Rec rec in s_recs.Values)
            {
                if (rec.Live)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(rec.Id);
                    if (zdo != null)
                    {
                        Snapshot(rec, zdo);
                        rec.Burning = FarLightKinds.Burning(rec.Kind, zdo, now);
                    }
                    else
                    {
                        rec.Live = false;
                    }
                }
                if (!rec.Live)
                {
                    rec.Burning = FarLightKinds.Burning(rec.Kind, rec.State, rec.Fuel, rec.LastTicks, now);
                }
                if (rec.Burning)
                {
                    burning++;
                }
            }
            s_burningCount = burning;
        }

        /// <summary>
        /// Builds the hidden particle object that shows all glows. Emission and shape are off, and
        /// particles are placed only through SetParticles, with huge lifetimes and no speed or
        /// gravity, so they stay where Draw put them until the next refresh. Returns false and logs
        /// the reason once when no glow material exists yet; Tick then tries again on the next
        /// frame.
        /// </summary>
        private static bool MakeDrawer()
        {
            string why;
            Material material = FindGlowMaterial(out why);
            if (material == null)
            {
                if (!s_saidNoMaterial)
                {
                    s_saidNoMaterial = true;
                    EasyBakeLog.Info("[FarLights] stood down: " + why);
                }
                return false;
            }
            s_go = new GameObject("GalreLio_FarLights") { hideFlags = HideFlags.HideAndDontSave };
            // The object survives scene loads, and its hide flags keep it out of the hierarchy and
            // out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(s_go);
            s_ps = s_go.AddComponent<ParticleSystem>();
            s_ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = s_ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = MaxDrawn;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 100000f;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            // AlwaysSimulate keeps the system updating even when it is off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.EmissionModule emission = s_ps.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = s_ps.shape;
            shape.enabled = false;
            ParticleSystemRenderer renderer = s_go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.minParticleSize = 0f;
            // Unity measures maxParticleSize as a fraction of the viewport, so no glow covers more
            // than a fifth of the screen.
            renderer.maxParticleSize = 0.2f;
            s_parts = new ParticleSystem.Particle[MaxDrawn];
            s_ps.Play();
            return true;
        }

        /// <summary>
        /// Borrows a particle material from the game's fire_pit prefab: the first whose name
        /// contains flare or glow, otherwise the first material found at all. why is set only when
        /// nothing is returned.
        /// </summary>
        private static Material FindGlowMaterial(out string why)
        {
            why = null;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
            if (prefab == null)
            {
                why = "no vanilla fire_pit prefab to take the glow material from";
                return null;
            }
            Material first = null;
            foreach (ParticleSystemRenderer renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material material = renderer != null ? renderer.sharedMaterial : null;
                if (material == null)
                {
                    continue;
                }
                if (first == null)
                {
                    first = material;
                }
                string name = material.name.ToLowerInvariant();
                if (name.Contains("flare") || name.Contains("glow"))
                {
                    return material;
                }
            }
            if (first == null)
            {
                why = "fire_pit has no particle material";
            }
            return first;
        }

        /// <summary>
        /// Refills the particle buffer from scratch. Indoors or in full daylight it draws nothing.
        /// Otherwise each burning record within reach and beyond its kind's LodDistance fades
        /// toward hidden while its real light shows, and toward visible otherwise. The nearest, up
        /// to MaxDrawn, become particles whose brightness comes from darkness, fade, fog and
        /// distance, and SetParticles with the final count replaces the previous glows.
        /// </summary>
        private static void Draw(Player player)
        {
            Camera cam = Camera.main;
            if (cam == null || s_ps == null)
            {
                return;
            }
            bool inside = player.InInterior();
            float dark = Darkness();
            int count = 0;
            if (!inside && dark > 0.001f)
            {
                Vector3 eye = cam.transform.position;
                float reach = FarReach.Or(s_maxDistance.Value);
                float reachSq = reach * reach;
                float falloff = s_falloff.Value;
                // World height of one screen pixel per metre of distance. At a 60° field of view
                // and 1080 rows, 2·tan(30°)/1080 ≈ 0.00107 m per metre; Max(1, …) guards against a
                // zero screen height.
                float pixel = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * 0.017453292f) / Mathf.Max(1, Screen.height);
                s_near.Clear();
                foreach (Rec rec in s_recs.Values)
                {
                    if (!rec.Burning)
                    {
                        continue;
                    }
                    float distSq = (rec.Pos - eye).sqrMagnitude;
                    if (distSq > reachSq)
                    {
                        continue;
                    }
                    float lod = rec.Kind.LodDistance;
                    // Inside LodDistance the fade resets to 0, so a glow that appears later fades
                    // in instead of popping.
                    if (distSq < lod * lod)
                    {
                        rec.Show = 0f;
                        p_floorHidden++;
                        continue;
                    }
                    float target = RealLit(rec) ? 0f : 1f;
                    // Each draw moves the fade by 0.25, so at ten draws a second a full fade takes
                    // 0.4 s.
                    rec.Show = Mathf.MoveTowards(rec.Show, target, 0.25f);
                    if (rec.Show > 0.001f)
                    {
                        s_near.Add(new KeyValuePair<float, Rec>(distSq, rec));
                    }
                }
                // Sorting happens only when over the limit; below it every candidate is drawn, so
                // order does not matter.
                if (s_near.Count > MaxDrawn)
                {
                    s_near.Sort((a, b) => a.Key.CompareTo(b.Key));
                }

                bool flicker = !Settings.ReduceFlashingLights;
                float time = Time.time;
                for (int i = 0; i < s_near.Count && count < MaxDrawn; i++)
                {
                    Rec rec = s_near[i].Value;
                    float dist = Mathf.Sqrt(s_near[i].Key);
                    float show = Mathf.SmoothStep(0f, 1f, rec.Show);
                    // With falloff 1, alpha halves at 800 m (w = 1) and is divided by 5 at 1600 m
                    // (w = 2).
                    float w = dist / 800f;
                    float alpha = dark * show * Fog(dist) / (1f + falloff * w * w);
                    float size = rec.Kind.Size;
                    float floorSize = dist * pixel * MinPixels;
                    // At 2000 m with the pixel size above, floorSize ≈ 5.35 m. A kind of size 2
                    // grows to that, and its alpha is scaled by max(0.15, 4/28.6 ≈ 0.14) = 0.15.
                    if (floorSize > size)
                    {
                        alpha *= Mathf.Max(0.15f, size * size / (floorSize * floorSize));
                        size = floorSize;
                    }
                    if (flicker)
                    {
                        // Two sine waves at different speeds, offset by the record's phase, vary
                        // brightness by at most ±12%.
                        alpha *= 1f + 0.08f * Mathf.Sin(time * 2.3f + rec.Phase) + 0.04f * Mathf.Sin(time * 5.1f + rec.Phase * 1.7f);
                    }
                    if (alpha < 0.01f)
                    {
                        continue;
                    }
                    Color tint = rec.Kind.Color;
                    // Uses the live light's position when RealLit found one this frame; otherwise
                    // the saved position plus the kind's local light offset turned by the saved
                    // rotation.
                    s_parts[count++] = new ParticleSystem.Particle
                    {
                        position = rec.HasLiveAnchor ? rec.LiveAnchor : rec.Pos + rec.Rot * rec.Kind.LightLocal,
                        startSize = size,
                        remainingLifetime = 100000f,
                        startLifetime = 100000f,
                        startColor = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(alpha))
                    };
                }
            }
            s_ps.SetParticles(s_parts, count);
            s_drawn = count;
        }

        /// <summary>
        /// Tells whether the object's own light is showing, so the glow can hide, and records where
        /// that light sits. The object must be live and instantiated, and its Light components are
        /// looked up once per instance. The first non-null Light gives a provisional anchor. The
        /// first one that is active with positive intensity and range makes the result true and
        /// becomes the anchor. Objects without any Light fall back to RealDrawn.
        /// </summary>
        private static bool RealLit(Rec r)
        {
            // Reset on each call, so an anchor from an earlier frame is never used once the
            // instance is gone.
            r.HasLiveAnchor = false;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || !r.Live)
            {
                return false;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(r.Id);
            ZNetView view = zdo != null ? scene.FindInstance(zdo) : null;
            GameObject inst = view != null ? view.gameObject : null;
            if (inst == null)
            {
                // Cached components are dropped when the instance is gone, so a new instance gets
                // a fresh lookup.
                r.Inst = null;
                r.Rends = null;
                r.Lights = null;
                return false;
            }
            if (!ReferenceEquals(inst, r.Inst) || r.Lights == null)
            {
                r.Inst = inst;
                r.Rends = null;
                r.Lights = inst.GetComponentsInChildren<Light>(true);
            }
            if (r.Lights.Length == 0)
            {
                p_noLight++;
                return RealDrawn(r);
            }
            bool lit = false;
            foreach (Light light in r.Lights)
            {
                if (light == null)
                {
                    continue;
                }
                if (!r.HasLiveAnchor)
                {
                    r.LiveAnchor = light.transform.position;
                    r.HasLiveAnchor = true;
                }
                if (light.isActiveAndEnabled && light.intensity > 0.001f && light.range > 0.01f)
                {
                    lit = true;
                    r.LiveAnchor = light.transform.position;
                    break;
                }
            }
            if (r.HasLiveAnchor)
            {
                p_liveAnchored++;
            }
            if (lit)
            {
                p_litHidden++;
            }
            return lit;
        }

        /// <summary>
        /// Fallback for pieces without a Light: counts the piece as showing when any of its active
        /// non-particle renderers is visible. Renderers are cached per instance, like the lights in
        /// RealLit, and RealLit clears this cache whenever the instance changes.
        /// </summary>
        private static bool RealDrawn(Rec r)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || !r.Live)
            {
                return false;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(r.Id);
            ZNetView view = zdo != null ? scene.FindInstance(zdo) : null;
            GameObject inst = view != null ? view.gameObject : null;
            if (inst == null)
            {
                r.Inst = null;
                r.Rends = null;
                return false;
            }
            if (!ReferenceEquals(inst, r.Inst) || r.Rends == null)
            {
                r.Inst = inst;
                r.Rends = inst.GetComponentsInChildren<Renderer>(false);
            }
            foreach (Renderer renderer in r.Rends)
            {
                if (renderer != null && !(renderer is ParticleSystemRenderer) && renderer.isVisible)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With no config bound, it counts as on.
        /// </summary>
        private static bool SleepByDay => s_sleepByDay == null || s_sleepByDay.Value;

        /// <summary>
        /// True only for day fractions strictly between 0.31 and 0.62. That span lies inside the
        /// one where Darkness is 0, so sleeping never skips a glow that would have been drawn.
        /// </summary>
        private static bool FullDay()
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return false;
            }
            float fraction = env.GetDayFraction();
            return fraction > 0.31f && fraction < 0.62f;
        }

        /// <summary>
        /// The daylight weight rises smoothly from 0 at fraction 0.2 to 1 at 0.3, and falls back to
        /// 0 between 0.7 and 0.8; darkness is one minus it. At 0.25, InverseLerp gives 0.5 and
        /// SmoothStep keeps 0.5, so darkness is 0.5.
        /// </summary>
        private static float Darkness()
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return 0f;
            }
            float fraction = env.GetDayFraction();
            float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.3f, fraction))
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 0.8f, fraction)));
            return 1f - day;
        }

        /// <summary>
        /// How much of a glow at distance d the scene fog lets through, where 1 is clear. For
        /// linear fog with start 100 and end 500, d = 300 gives 0.5. Exponential fog gives
        /// exp(-density·d), and any other mode uses exp(-(density·d)²). Linear settings whose end
        /// is not above their start count as no fog.
        /// </summary>
        private static float Fog(float d)
        {
            if (!RenderSettings.fog)
            {
                return 1f;
            }
            switch (RenderSettings.fogMode)
            {
                case FogMode.Linear:
                    float start = RenderSettings.fogStartDistance;
                    float end = RenderSettings.fogEndDistance;
                    if (!(end > start))
                    {
                        return 1f;
                    }
                    return Mathf.Clamp01((end - d) / (end - start));
                case FogMode.Exponential:
                    return Mathf.Exp(-RenderSettings.fogDensity * d);
                default:
                    float x = RenderSettings.fogDensity * d;
                    return Mathf.Exp(-x * x);
            }
        }

        /// <summary>
        /// Reads the saved table asynchronously and adds its records as not live, with Sweep 0 and
        /// Burning false until the next UpdateBurning. Each record holds the kind hash, position,
        /// the id's user and id parts, state, fuel and last time, in the order SaveCache writes
        /// them. Records of unknown kinds, or with ids already in the table, are skipped, so
        /// anything seen live wins.
        /// </summary>
        private static void LoadCache()
        {
            FarCache.ReadAsync(FarCacheScope.World, CacheBucket, "lights-v1", data =>
            {
                if (data == null)
                {
                    return;
                }
                int loaded = 0;
                try
                {
                    using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
                    {
                        if (reader.ReadInt32() != CacheFormat)
                        {
                            // A blob of another format is left alone: nothing is loaded, and the
                            // loaded count and log line are skipped.
                            return;
                        }
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            int kindHash = reader.ReadInt32();
                            Vector3 pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            ZDOID id = new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
                            int state = reader.ReadInt32();
                            float fuel = reader.ReadSingle();
                            long lastTicks = reader.ReadInt64();
                            FarLightKinds.Kind kind;
                            if (FarLightKinds.TryGet(kindHash, out kind) && !s_recs.ContainsKey(id))
                            {
                                s_recs[id] = new Rec
                                {
                                    Kind = kind,
                                    Id = id,
                                    Pos = pos,
                                    State = state,
                                    Fuel = fuel,
                                    LastTicks = lastTicks,
                                    Live = false,
                                    Phase = Hash01(id) * 6.283f
                                };
                                loaded++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Records read before the failure stay in the table and are counted.
                    EasyBakeLog.Debug("[FarLights] far cache record unreadable (" + ex.GetType().Name + "): ignored, rebuilt from what this client sees");
                }
                s_cacheLoaded = loaded;
                EasyBakeLog.Debug(string.Format("[FarLights] far cache: {0} light(s) seen in earlier sessions", loaded));
            });
        }

        /// <summary>
        /// Writes at most MaxCached records, the nearest to at when there are more, as one blob
        /// under the bucket and key LoadCache reads. The field order must match LoadCache's reads
        /// exactly. Clearing s_dirty afterwards makes the next save wait for a new change.
        /// </summary>
        private static void SaveCache(Vector3 at)
        {
            List<Rec> recs = new List<Rec>(s_recs.Values);
            if (recs.Count > MaxCached)
            {
                recs.Sort((a, b) => (a.Pos - at).sqrMagnitude.CompareTo((b.Pos - at).sqrMagnitude));
            }
            int count = Math.Min(recs.Count, MaxCached);
            MemoryStream stream = new MemoryStream(8 + count * 40);
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(CacheFormat);
                writer.Write(count);
                for (int i = 0; i < count; i++)
                {
                    Rec rec = recs[i];
                    writer.Write(rec.Kind.Hash);
                    writer.Write(rec.Pos.x);
                    writer.Write(rec.Pos.y);
                    writer.Write(rec.Pos.z);
                    writer.Write(rec.Id.UserID);
                    writer.Write(rec.Id.ID);
                    writer.Write(rec.State);
                    writer.Write(rec.Fuel);
                    writer.Write(rec.LastTicks);
                }
            }
            FarCache.Write(FarCacheScope.World, CacheBucket, "lights-v1", stream.ToArray());
            s_dirty = false;
        }

        /// <summary>
        /// Every 30 s: logs counts and summed timings when debug logging is on, and passes the
        /// hand-off counters to InfoFirst when any is non-zero. It then zeroes all counters and
        /// timing sums, so each report covers one interval.
        /// </summary>
        private static void Report()
        {
            // Milliseconds per stopwatch tick.
            double ms = 1000d / Stopwatch.Frequency;
            if (EasyBakeLog.DebugOn())
            {
                EasyBakeLog.Debug(string.Format("[FarLights] last 30 s: {0} known ({1} from the far cache), {2} burning, {3} drawn; ",
                        s_recs.Count, s_cacheLoaded, s_burningCount, s_drawn)
                    + string.Format("scan {0:0.0} ms, burn+draw {1:0.0} ms; darkness {2:0.00}; sleep by day {3}, asleep {4} frame(s)",
                        s_scanTicks * ms, s_drawTicks * ms, Darkness(), SleepByDay ? "on" : "off", s_sleptFrames));
            }
            if (p_liveAnchored + p_litHidden + p_noLight + p_floorHidden > 0)
            {
                EasyBakeLog.InfoFirst("farlights-reallight", string.Format(
                    "[FarLights] hand-off 30 s (1.2.474): {0} glow(s) drawn now; checks at 10 Hz: {1} hidden because the real light was on, {2} placed on the live Light's world position, {3} on a live piece without a Light (renderer test), {4} inside the light's own LightLod distance (never drawn there); the glow takes over where the game switches the light off (LightLod)",
                    s_drawn, p_litHidden, p_liveAnchored, p_noLight, p_floorHidden));
            }
            p_floorHidden = 0;
            p_noLight = 0;
            p_liveAnchored = 0;
            p_litHidden = 0;
            s_scanTicks = 0L;
            s_drawTicks = 0L;
            s_sleptFrames = 0;
        }

        /// <summary>
        /// Empties the drawn glows. With worldClosed false that is all, so disabling keeps the
        /// table for when the feature is turned on again. With true it also forgets every record,
        /// the sweep and the cache state, so the next world starts empty and reloads its own cache.
        /// </summary>
        private static void Clear(bool worldClosed)
        {
            if (s_ps != null)
            {
                s_ps.SetParticles(s_parts, 0);
            }
            s_drawn = 0;
            if (!worldClosed)
            {
                return;
            }
            s_recs.Clear();
            s_scanning = false;
            s_cacheAsked = false;
            s_cacheLoaded = 0;
            s_dirty = false;
        }

        /// <summary>
        /// One known light. Live means its object was found at the last check; cache-only and
        /// vanished lights are not live and are judged from their saved fire state. Inst, Rends and
        /// Lights cache the instance and its components for RealLit and RealDrawn. Show is the 0..1
        /// fade, and Sweep is the sweep number when the record was last scanned.
        /// </summary>
        private sealed class Rec
        {
            public FarLightKinds.Kind Kind;
            public ZDOID Id;
            public Vector3 Pos;
            public float Fuel;
            public long LastTicks;
            public bool Burning;
            public bool Live;
            public float Phase;
            public int Sweep;
            public float Show;
            public GameObject Inst;
            public Renderer[] Rends;
            public Light[] Lights;
            public Vector3 LiveAnchor;
            public bool HasLiveAnchor;
            /// <summary>
            /// State starts at 1, the same value Snapshot reads when the object has none.
            /// </summary>
            public int State = 1;
            public Quaternion Rot = Quaternion.identity;
        }
    }
}
