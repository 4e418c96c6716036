/*
 * Collects counters from calls made across the mod and, while ChurnLine is on, writes two kinds of
 * log line from Tick. One is a [Churn] summary every 30 s while a local player exists, after which
 * Reset clears the window counters. The other is a single [Settle] line per arrival, written once
 * the near-work queues stay empty and re-splits stay quiet for 3 s, or when the 600 s cap runs
 * out. Arrival starts that watch and snapshots the fresh and cached zone totals, so the settle
 * line reports differences, and NoteZoneBuilt keeps per-zone build history only while the watch
 * runs. The class also binds and logs the winter keep radius, empty-zone wait and storm cap
 * levers. All state is static and nothing here takes a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Churn measurement (the "90 - Debugging / ChurnLine" lever, default off). One line every 30 s
    // while the local player exists, counting how many times EBM redid work, and one line per
    // arrival saying whether EBM's near work is empty yet. Changes nothing in the mod.
    internal static class EbmChurn
    {
        /// <summary>
        /// The ChurnLine switch. It stays null until Bind runs, and On treats null as off.
        /// </summary>
        internal static ConfigEntry<bool> Line;

        /// <summary>
        /// Index order matches the Rebake enum. Parts pairs names[i] with counts[i], so a new enum
        /// member needs a name here and a longer count array.
        /// </summary>
        private static readonly string[] RebakeNames =
            { "new piece", "merged look change", "merged piece removed", "cache content mismatch", "cache pieces missing", "changed instance" };
        /// <summary>
        /// Per-window rebake counts indexed by (int)Rebake, cleared by Reset.
        /// </summary>
        private static readonly int[] s_rebake = new int[6];

        internal enum Rebake { NewPiece, MergedLook, MergedRemoved, CacheContent, CacheMissing, ChangedInstance }

        /// <summary>
        /// Index of the last hand-back reason, the watch entry in HandBackNames, for callers of
        /// NoteHandBack.
        /// </summary>
        internal const int WatchHandBack = 5;
        /// <summary>
        /// Hand-backs have no enum: callers pass raw indices into this array and s_handBack.
        /// </summary>
        private static readonly string[] HandBackNames =
            { "look change / damage / repair / fire", "hammer highlight", "Ashlands burning", "removed", "stand-ins on the key", "watch (changed piece / winter radius)" };
        private static readonly int[] s_handBack = new int[6];

        /// <summary>
        /// Order matches the Reread enum. RereadOf never returns Register, so "source
        /// (un)registered" is counted only by direct NoteReread calls.
        /// </summary>
        private static readonly string[] RereadNames =
            { "world entry", "raise", "invalidate", "revision poll", "source (un)registered", "other" };
        private static readonly int[] s_reread = new int[6];

        internal enum Reread { Entry, Raise, Invalidate, Revision, Register, Other }

        /// <summary>
        /// Frame number of the last re-split, used to add up per-frame cost. It starts at -1 so the
        /// first call always opens a new frame.
        /// </summary>
        private static int s_rsFrame = -1;
        /// <summary>
        /// Unscaled time of the last re-split, -1 until the first one. Reset leaves it alone, so
        /// SettleTick also sees re-splits from before an arrival.
        /// </summary>
        private static float s_lastResplitAt = -1f;

        /// <summary>
        /// Order matches the Announce enum, four entries to match s_announce.
        /// </summary>
        private static readonly string[] AnnounceNames =
            { "cache built", "back in range", "baked", "after invalidate" };
        private static readonly int[] s_announce = new int[4];

        internal enum Announce { CacheBuilt, BackInRange, Baked, Invalidate }

        // Per zone: how each build since the current arrival was made.
        private static readonly Dictionary<Vector2s, List<string>> s_builds = new Dictionary<Vector2s, List<string>>();

        /// <summary>
        /// False before Bind as well as when the setting is off, so Tick and the settle hooks cost
        /// almost nothing by default.
        /// </summary>
        internal static bool On { get { return Line != null && Line.Value; } }

        /// <summary>
        /// Window counters for the [Churn] line; Reset zeroes every one of them except s_nextLine.
        /// </summary>
        private static int s_seasonEvents, s_seasonZones, s_seasonSkipped, s_groupsMarkedAll;
        private static int s_areaEvents, s_areaGroups;
        private static int s_pushChanged, s_shapeChanged, s_holdsReleased;
        private static long s_rsInstances, s_rsTicks, s_rsWorstFrameTicks, s_rsFrameTicks;
        private static int s_rsFrames, s_rsSteps;
        private static int s_upFrames;
        private static long s_upSlots;
        private static int s_farFirst, s_farRebuild;
        /// <summary>
        /// Time of the next [Churn] line; 0 means not yet scheduled.
        /// </summary>
        private static float s_nextLine;

        internal static void Bind(ConfigFile config)
        {
            // EbmConfigMove.Bind supplies the entry with its section, key, default and
            // description.
            Line = EbmConfigMove.Bind(config, "90 - Debugging", "ChurnLine", false,
                "Info: one [Churn] line every 30 s counting why EBM redid work (rebakes, hand-backs, snow re-reads, pushes, re-announces, uploads) by trigger, and one [Settle] line per arrival when EBM's near work is empty. Measurement only.");
        }

        // ---- counters ----

        internal static void NoteRebake(Rebake r) { s_rebake[(int)r]++; s_arrivalRebakes++; }

        // reason = index into HandBackNames. n = instances handed back.
        internal static void NoteHandBack(int reason, int n)
        {
            // An out-of-range reason is dropped silently; n is added as given.
            if (reason >= 0 && reason < s_handBack.Length) s_handBack[reason] += n;
        }

        // A change in winter skipping: zones whose state was scanned, instances newly skipped.
        internal static void NoteSeasonRecheck(int zones, int skipped)
        {
            // One event per call; zones and skipped pieces add up across events in the window.
            s_seasonEvents++; s_seasonZones += zones; s_seasonSkipped += skipped;
        }

        internal static void NoteReread(Reread r) { s_reread[(int)r]++; }

        // The one reason family the snow layer logs.
        internal static Reread RereadOf(string why)
        {
            // Prefixes are tested in this order and the first match wins. For example
            // "InvalidateSnow after load" gives Invalidate, and "10 s after entering" gives Entry.
            if (string.IsNullOrEmpty(why)) return Reread.Other;
            if (why.StartsWith("entered") || why.StartsWith("10 s after")) return Reread.Entry;
            if (why.StartsWith("InvalidateSnow")) return Reread.Invalidate;
            if (why.StartsWith("the snow source's revision")) return Reread.Revision;
            if (why.StartsWith("the snow source announced")) return Reread.Raise;
            return Reread.Other;
        }

        internal static void NoteMarkAll(int groups) => s_groupsMarkedAll += groups;
        internal static void NoteArea(int groups) { s_areaEvents++; s_areaGroups += groups; }
        internal static void NotePush() => s_pushChanged++;
        internal static void NoteShape() => s_shapeChanged++;
        internal static void NoteHoldReleased() => s_holdsReleased++;

        /// <summary>
        /// Re-split cost is grouped by frame. Two calls in one frame with 200 and 300 ticks count
        /// one frame with 500 ticks, and s_rsWorstFrameTicks rises to 500 if it was lower.
        /// </summary>
        internal static void NoteResplit(int instances, long ticks)
        {
            int f = Time.frameCount;
            // A new frame number starts a fresh per-frame total, so the worst-frame figure is the
            // largest sum within one frame rather than the largest single step.
            if (f != s_rsFrame) { s_rsFrame = f; s_rsFrames++; s_rsFrameTicks = 0; }
            s_rsFrameTicks += ticks;
            if (s_rsFrameTicks > s_rsWorstFrameTicks) s_rsWorstFrameTicks = s_rsFrameTicks;
            s_rsInstances += instances; s_rsTicks += ticks; s_rsSteps++;
            // SettleTick needs this timestamp to judge whether re-splitting has been quiet for 3
            // s.
            s_lastResplitAt = Time.unscaledTime;
        }

        internal static void NoteAnnounce(Announce a) { s_announce[(int)a]++; }
        internal static void NoteLooksUpload(int slots) { s_upFrames++; s_upSlots += slots; }
        internal static void NoteFarBuild(bool rebuild) { if (rebuild) s_farRebuild++; else s_farFirst++; }

        /// <summary>
        /// Runs the settle check on every call, even without a player, before any of the [Churn]
        /// scheduling.
        /// </summary>
        internal static void Tick(float now)
        {
            if (!On) return;
            SettleTick(now);
            // With no local player the deadline keeps moving forward, so the first line comes a
            // full 30 s after a player exists.
            if (Player.m_localPlayer == null) { s_nextLine = now + 30f; return; }
            // On the first call with a player, this only schedules; nothing is logged for a window
            // that has no start.
            if (s_nextLine <= 0f) { s_nextLine = now + 30f; return; }
            if (now < s_nextLine) return;
            s_nextLine = now + 30f;
            EasyBakeLog.Info(BuildLine());
            // Reset must follow BuildLine, because the line reads the same counters it clears.
            Reset();
        }

        private static string BuildLine()
        {
            // Converts Stopwatch ticks to milliseconds. At a Frequency of 10,000,000, 25,000 ticks
            // give 2.5 ms.
            Func<long, double> ms = t => t * 1000.0 / Stopwatch.Frequency;
            StringBuilder sb = new StringBuilder(512);
            int rebakes = 0; foreach (int c in s_rebake) rebakes += c;
            sb.Append("[Churn] EBM last 30 s: rebakes queued ").Append(rebakes);
            if (rebakes > 0) { sb.Append(" ("); Parts(sb, RebakeNames, s_rebake); sb.Append(')'); }
            int eligible, skipped, groups, zones;
            // These are current totals from ZoneTracker, not counts for the window.
            ZoneTracker.ChurnPieceCounts(out eligible, out skipped, out groups, out zones);
            sb.Append(" (now: real pieces ").Append(eligible).Append(", skipped ").Append(skipped)
              .Append(", baked groups ").Append(groups).Append(" in ").Append(zones).Append(" zone(s))");
            // Passes true here, while Arrival and SettleTick pass false to the same calls.
            sb.Append("; zones baked fresh ").Append(ZoneTracker.ChurnBakedFresh(true))
              .Append(", from cache ").Append(ZoneTracker.ChurnFromCache(true));
            int back = 0; foreach (int c in s_handBack) back += c;
            sb.Append("; hand-backs ").Append(back);
            if (back > 0) { sb.Append(" ("); Parts(sb, HandBackNames, s_handBack); sb.Append(')'); }
            sb.Append("; season re-checks ").Append(s_seasonEvents).Append(" (").Append(s_seasonZones).Append(" zone(s), ")
              .Append(s_seasonSkipped).Append(" skipped piece(s))");
            sb.Append("; winter-kept pieces (season so far) ").Append(SkipEligibility.WinterKeptCount);
            int reads = 0; foreach (int c in s_reread) reads += c;
            sb.Append("; snow re-reads ").Append(reads);
            if (reads > 0) { sb.Append(" ("); Parts(sb, RereadNames, s_reread); sb.Append(')'); }
            sb.Append(" -> ").Append(s_groupsMarkedAll).Append(" group(s) marked")
              .Append("; area events ").Append(s_areaEvents).Append(" (").Append(s_areaGroups).Append(" group(s))");
            sb.Append("; per-piece pushes changed ").Append(s_pushChanged)
              .Append(", shape changes ").Append(s_shapeChanged)
              .Append(", snow holds released ").Append(s_holdsReleased);
            sb.Append("; re-split ").Append(s_rsInstances).Append(" instance(s) in ").Append(s_rsSteps)
              .Append(" group step(s) over ").Append(s_rsFrames).Append(" frame(s), ")
              .Append(ms(s_rsTicks).ToString("0.0")).Append(" ms total, worst frame ")
              .Append(ms(s_rsWorstFrameTicks).ToString("0.0")).Append(" ms");
            int ann = 0; foreach (int c in s_announce) ann += c;
            sb.Append("; re-announces ").Append(ann);
            if (ann > 0) { sb.Append(" ("); Parts(sb, AnnounceNames, s_announce); sb.Append(')'); }
            sb.Append("; far copies built ").Append(s_farFirst).Append(", rebuilt ").Append(s_farRebuild);
            // s_emptyHeld is a set, so this counts distinct zones held in the window, not hold
            // events.
            sb.Append("; empty-zone teardowns ").Append(s_emptyTeardowns)
              .Append(" (").Append(s_emptyUndelivered).Append(" undelivered), held for delivery ").Append(s_emptyHeld.Count)
              .Append(" zone(s), wait cap reached ").Append(s_emptyCap);
            sb.Append("; storm cap decisions left baked beyond the keep radius ").Append(s_stormCapSkipped);
            sb.Append("; ").Append(ZoneTracker.MakeRealChurn());
            sb.Append("; ").Append(ZoneTracker.GraceChurn());
            // Counts 16 bytes per slot: 2048 slots give 32768 bytes, printed as 32 KB, and the "0"
            // format rounds to whole KB.
            sb.Append("; looks uploads ").Append(s_upFrames).Append(" frame(s), ").Append(s_upSlots)
              .Append(" slot(s) = ").Append((s_upSlots * 16.0 / 1024.0).ToString("0")).Append(" KB");
            return sb.ToString();
        }

        /// <summary>
        /// Appends name and count for each non-zero entry, separated by commas. With rebake counts
        /// {0,3,0,1,0,0} it writes "merged look change 3, cache content mismatch 1".
        /// </summary>
        private static void Parts(StringBuilder sb, string[] names, int[] counts)
        {
            bool any = false;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] == 0) continue;
                if (any) sb.Append(", ");
                sb.Append(names[i]).Append(' ').Append(counts[i]); any = true;
            }
        }

        /// <summary>
        /// Clears only window state. s_builds, the arrival counters, s_lastResplitAt and s_rsFrame
        /// belong to the settle watch or to timing and survive a reset.
        /// </summary>
        private static void Reset()
        {
            Array.Clear(s_rebake, 0, s_rebake.Length);
            Array.Clear(s_handBack, 0, s_handBack.Length);
            Array.Clear(s_reread, 0, s_reread.Length);
            Array.Clear(s_announce, 0, s_announce.Length);
            s_seasonEvents = s_seasonZones = s_seasonSkipped = 0;
            s_areaEvents = s_areaGroups = s_groupsMarkedAll = 0;
            s_pushChanged = s_shapeChanged = s_holdsReleased = 0;
            s_rsInstances = s_rsTicks = s_rsWorstFrameTicks = 0;
            s_rsFrames = s_rsSteps = 0;
            s_farFirst = s_farRebuild = 0;
            s_upFrames = 0; s_upSlots = 0;
            s_stormCapSkipped = 0; s_emptyCap = 0; s_emptyUndelivered = 0; s_emptyTeardowns = 0;
            s_emptyHeld.Clear();
        }

        /// <summary>
        /// Records how each zone was built during an arrival watch. Lists stop at 12 real entries
        /// plus one "..." marker, so a list never exceeds 13.
        /// </summary>
        internal static void NoteZoneBuilt(Vector2s zone, string how)
        {
            if (!On || !s_watching) return;
            List<string> list;
            if (!s_builds.TryGetValue(zone, out list)) { list = new List<string>(2); s_builds[zone] = list; }
            // Once the list is past 12, further builds are not listed, but the histogram still
            // counts the zone as built 3+ times.
            if (list.Count < 12) list.Add(how); else if (list.Count == 12) list.Add("...");
            // Counted before the cap check, so swaps past the twelfth build still count.
            if (how == "zdo swap") s_arrivalSwaps++;
        }

        // ---- settle line: the "when is it ok to stand" answer ----

        internal static string RebakeName(Rebake r) { return "rebake: " + RebakeNames[(int)r]; }

        /// <summary>
        /// Per-arrival state, set in Arrival and read by the settle line; Reset leaves it alone.
        /// </summary>
        private static int s_arrivalRebakes, s_freshAtStart, s_cacheAtStart, s_arrivalSwaps;

        /// <summary>
        /// Buckets zones by build count, then names up to five zones built more than once. For
        /// example, lists of sizes 1, 1, 2 and 4 give once 2, twice 1, 3+ 1, and the detail shows
        /// the 4x zone first.
        /// </summary>
        private static string BuildHistogram()
        {
            int once = 0, twice = 0, more = 0;
            foreach (KeyValuePair<Vector2s, List<string>> kv in s_builds)
            {
                int c = kv.Value.Count;
                if (c <= 1) once++; else if (c == 2) twice++; else more++;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("zones built once ").Append(once).Append(", twice ").Append(twice)
              .Append(", 3+ times ").Append(more).Append(", zdo swaps ").Append(s_arrivalSwaps);
            if (twice + more > 0)
            {
                List<KeyValuePair<Vector2s, List<string>>> worst = new List<KeyValuePair<Vector2s, List<string>>>(s_builds);
                // Sorts a copy by descending build count so the dictionary itself stays in
                // insertion order.
                worst.Sort((a, b) => b.Value.Count.CompareTo(a.Value.Count));
                sb.Append("; most: ");
                // Stops at the first zone built only once, since the descending sort puts every
                // repeated zone before it.
                for (int i = 0; i < worst.Count && i < 5 && worst[i].Value.Count > 1; i++)
                {
                    if (i > 0) sb.Append(" | ");
                    sb.Append('(').Append(worst[i].Key.x).Append(',').Append(worst[i].Key.y).Append(") ")
                      .Append(worst[i].Value.Count).Append("x: ").Append(string.Join(" > ", worst[i].Value.ToArray()));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// True from Arrival until SettleTick writes its line.
        /// </summary>
        private static bool s_watching;
        private static string s_why;
        private static float s_start;
        /// <summary>
        /// How long empty queues and no re-split must last before the settle line reports success.
        /// </summary>
        private const float QuietSeconds = 3f;
        /// <summary>
        /// Upper bound for one watch; it also caps EmptyZoneWaitMaxSeconds.
        /// </summary>
        private const float CapSeconds = 600f;

        /// <summary>
        /// When the current quiet stretch began, -1 while not quiet.
        /// </summary>
        private static float s_quietSince = -1f;

        // Winter keep radius (the "WinterKeepRadius" lever): the one A/B lever where
        // EBM changes whether a cap-capable piece becomes real or stays baked. 0 = off
        // (before 1.2.480, and the nail/torch rule applies everywhere in Vedr winter).
        // Set this instead of restarting when comparing radii on one build.
        internal static ConfigEntry<float> WinterKeepRadius;

        /// <summary>
        /// The accepted range is 0 to 500 m. The current value is logged at bind time and again
        /// after every change.
        /// </summary>
        internal static void BindWinterKeep(ConfigFile config)
        {
            WinterKeepRadius = EbmConfigMove.Bind(config, "08 - Snow And Seasons", "WinterKeepRadius", 0f,
                new ConfigDescription("Metres. 0 = off (as before): in Vedr's winter snow biomes every piece that can carry a snow cap stays real (not baked). " +
                "Above 0: only within this distance of the player; farther pieces bake as in summer and keep Vedr's snow colour (Vedr draws no caps past 60 m). " +
                "A/B lever, default off.",
                new AcceptableValueRange<float>(0f, 500f)));
            WinterKeepRadius.SettingChanged += (_, __) => SayWinterKeep();
            SayWinterKeep();
        }

        private static void SayWinterKeep()
        {
            // Treated as off when unbound, matching the 0 default.
            float r = WinterKeepRadius != null ? WinterKeepRadius.Value : 0f;
            EasyBakeLog.Info(r > 0f
                ? string.Format("[Skip] winter keep radius {0:0} m: cap-capable pieces in Vedr winter snow biomes stay real only within {1:0} m of the player; farther ones skip and bake", r, r)
                : "[Skip] winter keep radius off (0): cap-capable pieces in Vedr winter snow biomes stay real everywhere (as before 1.2.480)");
        }

        // Empty-zone wait (the "EmptyZoneWaitsForDelivery" lever). A zone built from its
        // saved bake was torn down after ten seconds when the server had sent the zone
        // but no pieces - every 10 s for the whole walk, at the destination. Waiting
        // (bounded, and only while the server has not said the zone is empty) keeps it.
        internal static ConfigEntry<bool> EmptyWait;
        /// <summary>
        /// Only read through EmptyWaitMaxSeconds.
        /// </summary>
        internal static ConfigEntry<float> EmptyWaitMax;

        internal static bool EmptyWaitOn { get { return EmptyWait != null && EmptyWait.Value; } }
        /// <summary>
        /// Falls back to 60 s, the bound default, when the entry is not yet bound.
        /// </summary>
        internal static float EmptyWaitMaxSeconds { get { return EmptyWaitMax != null ? EmptyWaitMax.Value : 60f; } }

        // Storm caps honour the winter keep radius (the "WinterKeepRadiusStormCaps"
        // lever): at distance the game's own reason to keep a piece real is a snow cap
        // on it, and Vedr draws none beyond 60 m - a storm there costs a reload-front
        // look for nothing. A/B lever, default off.
        internal static ConfigEntry<bool> StormCaps;
        /// <summary>
        /// False while unbound, like EmptyWaitOn.
        /// </summary>
        internal static bool StormCapsOn { get { return StormCaps != null && StormCaps.Value; } }

        /// <summary>
        /// The wait limit is allowed from 10 s up to CapSeconds. All three levers share one logger,
        /// so any change reprints both lines.
        /// </summary>
        internal static void BindLevers481(ConfigFile config)
        {
            EmptyWait = EbmConfigMove.Bind(config, "09 - Disk Cache", "EmptyZoneWaitsForDelivery", false,
                "A zone built from its saved bake waits for the server to send its pieces instead of being torn down and rebuilt every 10 s while it is empty (at most " +
                "EmptyZoneWaitMaxSeconds; a zone the server says is empty is still torn down). A/B lever, default off.");
            EmptyWaitMax = EbmConfigMove.Bind(config, "09 - Disk Cache", "EmptyZoneWaitMaxSeconds", 60f,
                new ConfigDescription("Seconds. The longest a zone built from its saved bake waits for its pieces (EmptyZoneWaitsForDelivery) before today's empty-zone teardown runs.",
                new AcceptableValueRange<float>(10f, CapSeconds)));
            StormCaps = EbmConfigMove.Bind(config, "08 - Snow And Seasons", "WinterKeepRadiusStormCaps", false,
                "With WinterKeepRadius above 0: a piece with snow on it (a storm) stays baked beyond that radius instead of becoming real for its snow cap (caps are not shown that far). A/B lever, default off.");
            EmptyWait.SettingChanged += (_, __) => SayLevers481();
            EmptyWaitMax.SettingChanged += (_, __) => SayLevers481();
            StormCaps.SettingChanged += (_, __) => SayLevers481();
            SayLevers481();
        }

        private static void SayLevers481()
        {
            EasyBakeLog.Info(EmptyWaitOn
                ? string.Format("[Cache] empty zone waits for delivery on (max {0:0} s): a zone built from its saved bake is kept while the server has not sent its sector", EmptyWaitMaxSeconds)
                : "[Cache] empty zone waits for delivery off: empty zones built from their saved bake are torn down after 10 s (as before 1.2.481)");
            EasyBakeLog.Info(StormCapsOn
                ? "[Skip] storm caps honour the winter keep radius on: beyond WinterKeepRadius a piece with snow on it stays baked"
                : "[Skip] storm caps honour the winter keep radius off: a piece with snow on it becomes real everywhere (as before 1.2.481)");
        }

        /// <summary>
        /// Window counters for the empty-zone and storm cap paths, zeroed by Reset together with
        /// s_emptyHeld.
        /// </summary>
        private static int s_emptyTeardowns, s_emptyUndelivered, s_emptyCap, s_stormCapSkipped;
        private static readonly HashSet<Vector2s> s_emptyHeld = new HashSet<Vector2s>();

        internal static void NoteEmptyTeardown(bool undelivered)
        {
            s_emptyTeardowns++;
            if (undelivered) s_emptyUndelivered++;
        }

        internal static void NoteEmptyHeld(Vector2s zone) { s_emptyHeld.Add(zone); }
        internal static void NoteEmptyCapReached() { s_emptyCap++; }
        internal static void NoteStormCapSkipped() { s_stormCapSkipped++; }

        /// <summary>
        /// Starts or restarts the settle watch. A watch already running is dropped without a line,
        /// and its build history is cleared.
        /// </summary>
        internal static void Arrival(string why)
        {
            if (!On) return;
            s_watching = true;
            s_why = why; s_start = Time.unscaledTime; s_quietSince = -1f;
            s_arrivalRebakes = 0; s_arrivalSwaps = 0; s_builds.Clear();
            // Baselines for the fresh and cached zone totals, so the settle line shows only what
            // this arrival added.
            s_freshAtStart = ZoneTracker.ChurnBakedFresh(false);
            s_cacheAtStart = ZoneTracker.ChurnFromCache(false);
        }

        /// <summary>
        /// Finishes the watch either when the queues have been empty and re-splits quiet for
        /// QuietSeconds, or when the watch reaches CapSeconds.
        /// </summary>
        private static void SettleTick(float now)
        {
            if (!s_watching) return;
            // Re-splitting counts as steady if none has happened yet or the last one was at least
            // 3 s ago.
            bool steady = s_lastResplitAt < 0f || now - s_lastResplitAt >= 3f;
            bool queuesEmpty = !FillTracker.Watching && !ZoneTracker.ChurnAnyWorkQueued()
                               && StreamPacer.QueueCount == 0 && EbmSnowStore.HoldCount == 0;
            if (queuesEmpty && steady)
            {
                // The first quiet tick stamps the start; any busy tick clears it, so the 3 s must
                // be unbroken.
                if (s_quietSince < 0f) s_quietSince = now;
            }
            else s_quietSince = -1f;
            float age = now - s_start;
            // Example: with arrival at 100 s and queues empty from 104 s, the watch ends at 107 s
            // and reports T+4.0 s, the start of the quiet stretch.
            bool done = s_quietSince >= 0f && now - s_quietSince >= QuietSeconds;
            if (!done && age < CapSeconds) return;
            s_watching = false;
            int dFresh = ZoneTracker.ChurnBakedFresh(false) - s_freshAtStart;
            int dCache = ZoneTracker.ChurnFromCache(false) - s_cacheAtStart;
            // A re-split older than the arrival shows as none since arrival; the timeout text
            // gives seconds since the last re-split instead.
            string end = done
                ? string.Format("[Settle] EBM near work empty at T+{0:0.0} s {1} (quiet {2:0} s): zones baked fresh {3}, from cache {4}, rebakes queued {5}; {6}; winter-kept pieces {7}; last re-split at {8}",
                    s_quietSince - s_start, s_why, QuietSeconds, dFresh, dCache, s_arrivalRebakes, BuildHistogram(), SkipEligibility.WinterKeptCount,
                    s_lastResplitAt < s_start ? "none since arrival" : "T+" + (s_lastResplitAt - s_start).ToString("0.0") + " s")
                : string.Format("[Settle] EBM near work NOT empty after {0:0} s {1}: {2}, create pacer {3}, snow holds {4}, last re-split {5}; zones baked fresh {6}, from cache {7}, rebakes queued {8}; {9}",
                    CapSeconds, s_why, ZoneTracker.ChurnQueuesSummary(), StreamPacer.QueueCount, EbmSnowStore.HoldCount,
                    s_lastResplitAt < 0f ? "never" : (now - s_lastResplitAt).ToString("0.0") + " s ago", dFresh, dCache, s_arrivalRebakes, BuildHistogram());
            EasyBakeLog.Info(end);
        }
    }
}
