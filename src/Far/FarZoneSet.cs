using System.Collections.Generic;

namespace BelriNia.EasyBake.Far
{
    /// <summary>
    /// The far terrain, far trees, far rocks and far buildings follow ONE set of
    /// far zones: one far reach for all of them. Default on, used only when Far
    /// Rendering is on.
    ///
    /// "Far Zone Sync" off: the layers keep their own distance key and limits,
    /// as before 1.2.483.
    /// </summary>
    internal static class FarZoneSet
	{
        internal const float Band = 512f; // one zone

        private static BepInEx.Configuration.ConfigEntry<bool> s_sync;
        /// <summary>
        /// Master off makes sync read off whatever its own key says.
        /// </summary>
        internal static bool On { get { return s_sync != null && s_sync.Value && FarRendering.On; } }

        internal static void Initialize(BepInEx.Configuration.ConfigFile config)
        {
            if (config == null || s_sync != null) return;
            s_sync = EbmConfigMove.Bind(config, "03 - Far Rendering", "Far Zone Sync", true,
                "Far terrain, far trees, far rocks and far buildings follow ONE set of far zones: "
                + "one far reach for all of them. Off = each far layer uses its own reach and "
                + "limits, as before 1.2.483. Needs Far Rendering on. Live.");
            s_sync.SettingChanged += (_, __) => Say("changed");
            // On depends on the master switch too, so its changes are logged here as well.
            FarRendering.Changed += () => Say("Far Rendering changed");
            EbmFarWorldEvents.WorldClosed += Reset;
            FarRunner.Register("FarZones", Tick, null, false);
            Say("bound");
        }

        private static void Say(string why)
        {
            EasyBakeLog.Info(On
                ? string.Format("[FarZones] sync on ({0}): every far layer draws to one reach, {1:0} m ({2})",
                    why, FarReach.Effective, FarReach.EffectiveSource)
                : "[FarZones] sync off (" + why + "): " + (FarRendering.On
                    ? "each far layer uses its own reach and limits (as before 1.2.483)"
                    : "Far Rendering is off"));
        }

        /// <summary>A zone is ready once the far ground cover covers it.</summary>
        internal static bool Ready(Vector2s zone)
        {
            return FarGroundCover.Covered(zone);
        }

        /// <summary>
        /// Distance from which the far buildings draw their coarse level, or
        /// infinity = every target draws fine (always infinity with sync off).
        /// </summary>
        internal static float BuildingsCoarseFrom { get { return On ? s_buildCoarseFrom : float.PositiveInfinity; } }

        /// <summary>
        /// The far-buildings monitor: over the cap the coarse level moves one band
        /// closer (not nearer than the loaded edge) at most every ten seconds; under
        /// 90 % of the cap for twenty seconds it moves one band back out.
        /// </summary>
        internal static void NoteBuildings(long used, int cap, float loadedEdge, float reach)
        {
            // Unscaled time, so pause or time scale never stretch the 20 s hold or the 10 s step.
            float now = UnityEngine.Time.unscaledTime;
            const float Hold = 20f, Step = 10f;
            if (used > cap)
            {
                // Going over the cap restarts the under-cap hold: stepping back out needs 20 s
                // under 90 % without a break.
                s_underSince = -1f;
                // Recorded before the step throttle, so the summary shows the overshoot even
                // between steps.
                s_overCapNow = 1; s_overCapVerts = used - cap;
                if (now - s_lastStep < Step) return;
                // The first step starts from the full reach. Example: reach 3000, loaded edge 1200
                // gives 2488, 1976, 1464, then 1200, then no further step.
                float active = float.IsPositiveInfinity(s_buildCoarseFrom) ? reach : s_buildCoarseFrom;
                float floor = System.Math.Max(loadedEdge, active - Band);
                // Once the floor reaches the loaded edge nothing moves and s_lastStep stays put.
                // The overshoot stays flagged in the summary.
                if (floor < active)
                {
                    s_buildCoarseFrom = floor; s_lastStep = now; s_steps++;
                    EasyBakeLog.Info(string.Format(
                        "[FarZones] far buildings over their cap ({0:N0} built of {1:N0} vertices): coarse from {2:0} m (was {3})",
                        used, cap, floor, float.IsPositiveInfinity(active) || active >= reach
                            ? "none" : active.ToString("0") + " m"));
                }
                return;
            }
            s_overCapNow = 0; s_overCapVerts = 0L;
            if (float.IsPositiveInfinity(s_buildCoarseFrom)) return;
            // Between 90 % and the cap neither direction steps; this is the hysteresis band.
            // Example: cap 1,000,000 gives a threshold of 900,000.
            if (used >= (long)(cap * 0.9f)) { s_underSince = -1f; return; }
            // The first call under the threshold only starts the hold timer.
            if (s_underSince < 0f) { s_underSince = now; return; }
            if (now - s_underSince < Hold || now - s_lastStep < Step) return;
            float next = s_buildCoarseFrom + Band;
            // Example: coarse at 2488 with reach 3000 gives next = 3000, which is at or past
            // reach, so everything is fine again.
            s_buildCoarseFrom = next >= reach ? float.PositiveInfinity : next;
            // The hold restarts, so each further band out needs another 20 s under 90 %.
            s_lastStep = now; s_underSince = now; s_steps++;
            EasyBakeLog.Info(string.Format(
                "[FarZones] far buildings under 90 % of their cap ({0:N0} of {1:N0}): coarse from {2}",
                used, cap, float.IsPositiveInfinity(s_buildCoarseFrom)
                    ? "none" : s_buildCoarseFrom.ToString("0") + " m"));
        }

        /// <summary>The monitor's figures for the status report; null off.</summary>
        internal static string BuildingsSummary()
        {
            // Null while sync is off; Tick then leaves the building part out of its line.
            if (!On) return null;
            return string.Format("buildings coarse from {0}, level steps {1}{2}",
                float.IsPositiveInfinity(s_buildCoarseFrom) ? "none" : s_buildCoarseFrom.ToString("0") + " m",
                s_steps, s_overCapNow > 0
                    ? string.Format(", OVER the cap by {0:N0} vertices with every band coarse or stepping (caps too low for the set; nothing dropped)", s_overCapVerts)
                    : "");
        }

        /// <summary>New world: every level back to fine, the monitors rearm.</summary>
        internal static void Reset()
        {
            s_buildCoarseFrom = float.PositiveInfinity;
            // -999 makes the first over-cap step in a new world unthrottled.
            s_lastStep = -999f; s_underSince = -1f;
            s_overCapNow = 0; s_overCapVerts = 0L;
            s_steps = 0;
            // -1 makes the next Tick restart the two-minute grace and the first census.
            s_worldAt = -1f; s_nextCensus = 0f;
        }

        private static float s_worldAt = -1f;
        private static float s_nextCensus = 0f;
        private const float CensusSeconds = 30f;
        private const float SilentAfter = 120f;

        /// <summary>
        /// Every thirty seconds logs what each far layer draws; layers that are
        /// on but draw nothing are named (after the first two minutes of a world).
        /// </summary>
        private static void Tick()
        {
            if (!On || ZNetScene.instance == null || Player.m_localPlayer == null) return;
            float now = UnityEngine.Time.unscaledTime;
            // The first tick in a world only stamps the start, so the first census comes 30 s
            // later.
            if (s_worldAt < 0f) { s_worldAt = now; s_nextCensus = now + CensusSeconds; return; }
            if (now < s_nextCensus) return;
            s_nextCensus = now + CensusSeconds;
            int tiles = FarTerrainTiles.ShownViews, rocks = FarRocks.DrawnZones,
                bases = FarBuildingDraw.DrawnTargets;
            long trees = FarVegRunner.LiveInstances;
            var idle = new List<string>(4);
            // During the first 120 s layers are still loading, so none are named idle yet.
            if (now - s_worldAt >= SilentAfter)
            {
                if (FarTerrainTiles.Wanted && tiles == 0) idle.Add("far terrain (no tile shown)");
                if (ImpostorEngine.Enabled && trees == 0)
                    idle.Add(FarVegRunner.Started ? "far trees (placement running, 0 trees sent)"
                                                  : "far trees (no source: see the [FarVeg] line)");
                if (FarRocks.Enabled && rocks == 0) idle.Add("far rocks (0 zones)");
                if (FarBuildings.Enabled && bases == 0) idle.Add("far buildings (0 targets drawn)");
            }
            string build = BuildingsSummary();
            string line = string.Format(
                "[FarZones] reach {0:0} m ({1}); drawing: far terrain {2} tile(s){3}, ",
                FarReach.Effective, FarReach.EffectiveSource,
                tiles, FarTerrainTiles.Wanted ? "" : " (off)")
                + string.Format("far trees {0} instance(s){1}, far rocks {2} zone(s){3}, far buildings {4} target(s){5}; ",
                trees, ImpostorEngine.Enabled ? "" : " (off)",
                rocks, FarRocks.Enabled ? "" : " (off)",
                bases, FarBuildings.Enabled ? "" : " (off)")
                + string.Format("far building zones held for ground {0}{1}",
                FarBuildingDraw.HeldForGround, build != null ? "; " + build : "")
                + (idle.Count > 0 ? "; ON BUT DRAWING NOTHING: " + string.Join(", ", idle.ToArray()) : "");
            // Info only when a layer that is on draws nothing. Otherwise the census goes to Debug.
            if (idle.Count > 0) EasyBakeLog.Info(line); else EasyBakeLog.Debug(line);
        }

        /// <summary>
        /// These starting values match Reset.
        /// </summary>
        private static float s_buildCoarseFrom = float.PositiveInfinity, s_lastStep = -999f, s_underSince = -1f;
        private static int s_overCapNow = 0; private static long s_overCapVerts = 0L;
        private static int s_steps;
    }
}
