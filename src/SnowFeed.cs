using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// EBM's single door to whoever says where the snow is. Baked various meshes, far chunks
    /// and the shader react to the season, and one source says where snow lies: EBM's own season,
    /// or any snow-cover source registered through CoreLink.
    /// </summary>
    internal static class SnowFeed
    {
        internal const string Property = "_FiresSnowBiome";
        internal static readonly int PropertyId = Shader.PropertyToID(Property);
        internal static readonly int VedrPropertyId = Shader.PropertyToID("_VedrSnowCover");

        private sealed class Source
        {
            public string Owner;
            public int Priority;
            public Func<bool> Active;            // is a season driving
            public Func<Vector3, float> Cover;   // how much snow sits at a mesh position, 0..1
            public Func<Vector3, float> Exposure; // open to the sky, 0..1 (optional)
            public Func<bool> Field;             // is the snow covering the whole ground right now
            public Func<GameObject, string, int> Apply; // swap the prefab's materials to icy ones
        }

        private static readonly List<Source> s_sources = new List<Source>(3);
        private static Func<bool>[] s_active = new Func<bool>[0];
        private static Source s_cover;   // the one cover source asked first
        private static Source s_exposure; // the one roof source asked first
        private static Source s_field;   // the one field flag asked first
        private static Source s_apply;   // the one asked to swap materials

        /// <summary>The piece revision read last time.</summary>
        private static int s_lastPieceRev = int.MinValue;

        private static int s_lastFarRev = int.MinValue;

        /// <summary>A re-read scheduled shortly after the player entered the world.</summary>
        private static float s_loadReread = -1f;

        private static string s_lastWhy = "none";
        private static float s_lastAt = -1f;
        internal static ConfigEntry<bool> RefreshPoll;
        private static Func<int> s_pieceRevision;

        /// <summary>Enough for a source to exist. It does not mean a season is running.</summary>
        internal static bool AnySource => s_sources.Count > 0;

        /// <summary>Add or withdraw a snow source. The highest priority source offering each answer is asked.
        /// owner names the mod in the log; active/coverAt/exposureAt/fieldActive may be null.</summary>
        internal static void Register(
            string owner,
            int priority,
            Func<bool> active,
            Func<Vector3, float> coverAt,
            Func<Vector3, float> exposureAt,
            Func<bool> fieldActive,
            Func<GameObject, string, int> applyPieceShader)
        {
            // A missing owner is ignored, so no source can sit in the list without a name to
            // withdraw it by.
            if (string.IsNullOrEmpty(owner))
            {
                return;
            }

            // Registering again under the same owner replaces its earlier entry. A call with every
            // callback null leaves the owner withdrawn.
            s_sources.RemoveAll(s => s.Owner == owner);
            bool some = active != null || coverAt != null || exposureAt != null
                || fieldActive != null || applyPieceShader != null;
            if (some)
            {
                s_sources.Add(new Source
                {
                    Owner = owner, Priority = priority, Active = active,
                    Cover = coverAt, Exposure = exposureAt, Field = fieldActive,
                    Apply = applyPieceShader
                });
            }
            // Highest priority first. The loop below relies on this order to pick, for each
            // answer, the first source that offers it. List.Sort is not stable, so the order
            // between equal priorities is not fixed.
            s_sources.Sort((a, b) => b.Priority.CompareTo(a.Priority));

            var actives = new List<Func<bool>>();
            s_apply = null;
            s_field = null;
            s_exposure = null;
            s_cover = null;
            foreach (var s in s_sources)
            {
                if (s.Active != null)
                {
                    actives.Add(s.Active);
                }
                if (s_cover == null && s.Cover != null)
                {
                    s_cover = s;
                }
                if (s_exposure == null && s.Exposure != null)
                {
                    s_exposure = s;
                }
                if (s_field == null && s.Field != null)
                {
                    s_field = s;
                }
                if (s_apply == null && s.Apply != null)
                {
                    s_apply = s;
                }
            }
            // A fresh array is assigned rather than the old one being changed, so Active keeps
            // reading the array it took even if a registration happens meanwhile.
            s_active = actives.ToArray();

            EasyBakeLog.Info(some
                ? $"[Snow] snow source {owner} (priority {priority}) registered; baked piece snow: cover from {s_cover?.Owner ?? "nobody"}, exposure from {s_exposure?.Owner ?? "vanilla Cover"}, field from {s_field?.Owner ?? "nobody"}, swap by {s_apply?.Owner ?? "nobody"}"
                : $"[Snow] snow source {owner} withdrawn");

            EbmChurn.NoteReread(EbmChurn.Reread.Register);
            // Any change of source invalidates every baked zone's snow, because the answer for
            // each role may now come from another owner.
            ZoneTracker.MarkAllSnowDirty();
            // Only drop the far chunks' cached caps when FAT's snow layer does not already
            // follow the change.
            if (!Far.FarSnow.Layer)
            {
                Far.FarBuildingDraw.MarkSnowDirty();
            }
        }

        /// <summary>OR of the active sources; a source that throws counts as inactive.</summary>
        internal static bool Active
        {
            get
            {
                // Read the array once into a local. A source that throws is skipped and the next
                // one is asked.
                Func<bool>[] actives = s_active;
                for (int i = 0; i < actives.Length; i++)
                {
                    try
                    {
                        if (actives[i]())
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>True when the cover source asked first is Vedr.</summary>
        internal static bool FromVedr => s_cover != null && s_cover.Owner == "Vedr";

        internal static void Bind(ConfigFile config)
        {
            RefreshPoll = EbmConfigMove.Bind(config, "08 - Snow And Seasons", "SnowRefreshPoll", true,
                "Baked and far buildings re-read the season snow whenever the snow mod's revision changes (checked once a second), when you enter a world and 10 s later. A fix: off = only when the snow mod announces a change, which can leave old snow on baked and far buildings.");
        }

        /// <summary>EBM's baked pieces re-read the snow source's revision,
        /// so a spot the baked cache held from the old season is rebuilt when it turns.</summary>
        internal static void RegisterPieceRevision(Func<int> revision)
        {
            s_pieceRevision = revision;
            // Resetting to the sentinel keeps the new source's first revision from being compared
            // with the old source's last one.
            s_lastPieceRev = int.MinValue;
            EasyBakeLog.Info(revision != null
                ? "[Snow] piece snow revision registered: baked buildings re-read snow when it changes"
                : "[Snow] piece snow revision withdrawn");
        }

        /// <summary>Note and mark one snow re-read, bucketed by its reason.</summary>
        internal static void Refresh(string why, bool info)
        {
            EbmChurn.NoteReread(EbmChurn.RereadOf(why));
            ZoneTracker.MarkAllSnowDirty();
            // Far chunks are only marked when the far snow side is bound and its layer does not
            // already follow changes.
            if (Far.FarSnow.Bound && !Far.FarSnow.Layer)
            {
                Far.FarBuildingDraw.MarkSnowDirty();
            }
            w_refreshes++;
            s_lastWhy = why;
            s_lastAt = Time.unscaledTime;
            if (info)
            {
                EasyBakeLog.Info("[Snow] snow re-read on baked and far buildings: " + why);
            }
            else
            {
                EasyBakeLog.Debug("[Snow] snow re-read on baked and far buildings: " + why);
            }
        }

        /// <summary>The piece and far snow caps depend on many upstream inputs: a season swap,
        /// snow growing back with time, another mod's gating. Rather than chase every route into
        /// EBM, check the revision the active source publishes once a second. Far chunks follow
        /// the far snow revision.</summary>
        internal static void PollVedrRevision()
        {
            float now = Time.unscaledTime;
            if (Player.m_localPlayer == null)
            {
                // Leaving the world re-arms the load re-read, so every world entry gets one
                // refresh on entry and one 10 s later.
                s_sawPlayer = false; // back at the menu: arm the load re-read again
                return;
            }

            if (!s_sawPlayer)
            {
                s_sawPlayer = true;
                s_loadReread = now + 10f;
                // A null RefreshPoll (before Bind) counts as enabled.
                if (RefreshPoll == null || RefreshPoll.Value)
                {
                    Refresh("entered the world", false);
                }
            }
            // Everything below runs at most once a second.
            if (now < s_nextPoll)
            {
                return;
            }
            s_nextPoll = now + 1f;
            // The debug line still runs once a second when polling is off; only the revision
            // checks below are skipped.
            Say(now);
            if (RefreshPoll != null && !RefreshPoll.Value)
            {
                return;
            }

            if (s_loadReread > 0f && now >= s_loadReread)
            {
                s_loadReread = -1f;
                // One late re-read for a season that settled after entry; -1 disarms it until the
                // next entry.
                Refresh("10 s after entering the world (a season that resolved late)", false);
            }
            int piece = 0;
            int far = Far.FarSnow.Revision;
            try
            {
                if (s_pieceRevision != null)
                {
                    // A revision function that throws leaves piece at 0 for this poll.
                    piece = s_pieceRevision();
                }
            }
            catch
            {
            }
            // The int.MinValue sentinel makes the first poll after start or after
            // RegisterPieceRevision only record a baseline. Example: first poll reads piece 5, far
            // 2 and refreshes nothing; a later poll reading piece 6 refreshes once.
            bool changed = s_lastPieceRev != int.MinValue && (piece != s_lastPieceRev || far != s_lastFarRev);
            s_lastPieceRev = piece;
            s_lastFarRev = far;
            if (changed)
            {
                Refresh($"the snow source's revision changed (piece {piece}, far {far})", false);
            }
        }

        /// <summary>30 s debug line: cover at the player, far chunks built with snow, ignored area
        /// events, far snow caps and re-reads.</summary>
        private static void Say(float now)
        {
            if (now < s_nextSay)
            {
                return;
            }
            // s_nextSay starts at 0, so the first call only schedules the next line. The Take
            // counters are drained only while debug logging is on, but the re-read count resets
            // every 30 s either way.
            if (s_nextSay > 0f && EasyBakeLog.DebugOn())
            {
                Player lp = Player.m_localPlayer;
                string cov = lp != null ? CoverageAt(lp.transform.position).ToString("0.00") : "?";
                EasyBakeLog.Debug($"[Snow] 30 s: cover at the player {cov}; far chunks built with snow {Far.FarBuildingDraw.TakeSnowChunks()}; area events ignored (snow off) {s_areaIgnored}; far snow caps: {Far.FarBuildingDraw.TakeCapCounts()} (cap-only zone changes {Far.FarBuildingDigest.s_capOnlyChanges}); re-reads {w_refreshes}, last {(s_lastAt < 0f ? "never" : $"{now - s_lastAt:0} s ago")} ({s_lastWhy}); poll {(RefreshPoll == null || RefreshPoll.Value ? "on" : "off")}");
            }
            s_nextSay = now + 30f;
            w_refreshes = 0;
        }

        private static bool s_sawPlayer;
        private static int w_refreshes;
        private static float s_nextPoll;
        private static float s_nextSay;
        private static int s_areaIgnored;

        /// <summary>Any announced change re-reads everything: a season flip, the config, a day turn.</summary>
        internal static void RaiseChanged()
        {
            Refresh("the snow source announced a change", false);
        }

        internal static bool AreaEventBound;

        /// <summary>A source reports which area of which zone changed: the zone's chunks the area
        /// touches are re-read. wholeZone = a full refresh of the zone.
        /// While the field is off the announcement is counted and dropped.</summary>
        internal static void RaiseAreaChanged(Vector2s zone, Rect area, bool wholeZone)
        {
            // Set by any call, including calls dropped below because the field is off.
            AreaEventBound = true;
            // While the field is off the area is not marked. Only the count shown in the 30 s
            // debug line records it.
            if (!FieldActive)
            {
                s_areaIgnored++;
                return;
            }
            ZoneTracker.MarkSnowDirtyArea(zone, area, wholeZone);
        }

        /// <summary>Whether the active source says the snow is covering the whole ground right now.</summary>
        internal static bool FieldActive
        {
            get
            {
                Source s = s_field;
                if (s == null)
                {
                    return false;
                }
                try
                {
                    return s.Field();
                }
                catch (Exception e)
                {
                    EasyBakeLog.Debug($"[Snow] {s.Owner}'s field flag threw: {e.Message}");
                    // A throwing field flag counts as no field.
                    return false;
                }
            }
        }

        /// <summary>Swap a registered piece prefab's materials to its icy or snow-tinted peers
        /// through the source asked to swap materials.</summary>
        internal static void SwapPrefabMaterials(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            // BeforeSwap and AfterSwap always come in a pair: the finally runs AfterSwap even if
            // something other than Apply throws. A null prefab returns before either runs.
            ModdedPrefabGate.BeforeSwap(prefab);
            try
            {
                Source s = s_apply;
                if (s != null)
                {
                    try
                    {
                        s.Apply(prefab, "ebm definition");
                    }
                    catch (Exception e)
                    {
                        EasyBakeLog.Debug($"[Snow] {s.Owner}'s piece shader swap threw on {prefab.name}: {e.Message}");
                    }
                }
            }
            finally
            {
                ModdedPrefabGate.AfterSwap(prefab);
            }
        }

        /// <summary>How much snow lies at a world position, 0..1. Zero when no cover source covers it.</summary>
        internal static float CoverageAt(Vector3 pos)
        {
            Source s = s_cover;
            if (s == null)
            {
                return 0f;
            }
            try
            {
                // Answers outside 0..1 are clamped. A throwing source counts as no snow.
                return Mathf.Clamp01(s.Cover(pos));
            }
            catch (Exception e)
            {
                EasyBakeLog.Debug($"[Snow] {s.Owner}'s cover threw: {e.Message}");
                return 0f;
            }
        }

        private static bool s_upLogged;

        /// <summary>The direction a roof and the shelter tests run along at a position: the planet's
        /// local up when a spherical world says so, straight up otherwise.</summary>
        internal static Vector3 UpAt(Vector3 pos)
        {
            Vector3 up = CoreLink.HasUp ? CoreLink.Up(pos) : Vector3.up;
            // Logged once per session, the first time the local up leans more than 1 degree from
            // world up.
            if (!s_upLogged && Vector3.Angle(up, Vector3.up) > 1f)
            {
                s_upLogged = true;
                EasyBakeLog.Debug($"[Snow] baked instances on a ring: roof/shelter tested along the local up ({up.x:0.00}, {up.y:0.00}, {up.z:0.00})");
            }
            return up;
        }

        /// <summary>How open to the sky a world position is, 0 under a roof to 1 outdoors. With no
        /// exposure source this is EBM's own roof check (Cover.IsUnderRoof), which needs no other mod at all.</summary>
        internal static float ExposureAt(Vector3 top)
        {
            // Uses world up, not UpAt, so on a ring this overload still tests straight up.
            return ExposureAt(top, Vector3.up);
        }

        /// <summary>Where exposure currently comes from: an outside source's name, or EBM's own roof check.</summary>
        internal static string ExposureOwner => s_exposure == null
            ? "EBM's own roof ray (vanilla Cover)"
            : s_exposure.Owner;

        /// <summary>Exposure along an explicit up direction.</summary>
        internal static float ExposureAt(Vector3 top, Vector3 up)
        {
            Source s = s_exposure;
            if (s != null)
            {
                try
                {
                    // Clamped to 0..1 like cover.
                    return Mathf.Clamp01(s.Exposure(top));
                }
                catch (Exception e)
                {
                    EasyBakeLog.Debug($"[Snow] {s.Owner}'s exposure threw: {e.Message}");
                }
            }
            // Fallback, also taken when the source throws: a binary answer from a probe 0.15 m
            // above the top along up.
            return Cover.IsUnderRoof(top + up * 0.15f) ? 0f : 1f;
        }
    }

    /// <summary>
    /// Zone keys for ring worlds: while FAT reports ring-keyed object sectors, zone lookups, positions
    /// and key deltas go through the registered ring functions; otherwise vanilla x,z zone arithmetic is used.
    /// </summary>
    internal static class EbmZones
    {
        private static bool s_bound;
        private static Func<bool> s_on;
        private static Func<Vector3, Vector2s> s_zone;
        private static Func<Vector2s, Vector3> s_pos;
        private static Func<Vector2s, Vector2s, Vector2s> s_delta;
        private static bool s_onLogged;

        private static void Bind()
        {
        }

        internal static void Register(Func<bool> on, Func<Vector3, Vector2s> zone, Func<Vector2s, Vector3> pos, Func<Vector2s, Vector2s, Vector2s> delta)
        {
            // All four functions or none. A partial set withdraws ring keys entirely rather than
            // mixing ring and x,z arithmetic.
            bool ok = on != null && zone != null && pos != null && delta != null;
            s_on = ok ? on : null;
            s_zone = ok ? zone : null;
            s_pos = ok ? pos : null;
            s_delta = ok ? delta : null;
            s_bound = true;
            EasyBakeLog.Debug(ok
                ? "[Ring] halo zone keys registered: EBM follows ring object sectors while they are on"
                : "[Ring] halo zone keys withdrawn (or incomplete): EBM keeps x,z zones");
        }

        /// <summary>True while FAT keys the world as ring object sectors. Non-ring servers pay one
        /// null check and keep the x,z arithmetic unchanged.</summary>
        internal static bool Ring
        {
            get
            {
                Bind();
                if (s_on == null)
                {
                    return false;
                }
                // Once FAT's HaloZonesOn call has been switched off, no further call is made and
                // vanilla zones are used.
                if (ForeignCall.Off("FAT", "HaloZonesOn"))
                {
                    return false;
                }
                bool on;
                try
                {
                    on = s_on();
                }
                catch (Exception e)
                {
                    ForeignCall.Failed("FAT", "HaloZonesOn", e);
                    return false;
                }
                if (on && !s_onLogged)
                {
                    s_onLogged = true;
                    EasyBakeLog.Debug("[Ring] object sectors are ring-keyed (FAT HaloZone): EBM zones, loading, LOD, keep-alive and the destroy index follow the ring sectors");
                }
                return on;
            }
        }

        internal static Vector2s Of(Vector3 p)
        {
            if (Ring)
            {
                try
                {
                    return s_zone(p);
                }
                catch (Exception e)
                {
                    // A throwing ring function falls back to vanilla for this call only. The next
                    // call asks the ring again.
                    ForeignCall.Failed("FAT", "HaloZonesOn", e);
                }
            }
            return ZoneSystem.GetZone(p);
        }

        internal static Vector3 Pos(Vector2s key)
        {
            if (Ring)
            {
                try
                {
                    return s_pos(key);
                }
                catch (Exception e)
                {
                    ForeignCall.Failed("FAT", "HaloZonesOn", e);
                }
            }
            return ZoneSystem.GetZonePos(key);
        }

        internal static Vector2s Delta(Vector2s a, Vector2s b)
        {
            if (Ring)
            {
                try
                {
                    return s_delta(a, b);
                }
                catch (Exception e)
                {
                    ForeignCall.Failed("FAT", "HaloZonesOn", e);
                }
            }
            // Vanilla delta is plain subtraction. Example: from (2,3) to (5,1) gives (3,-2).
            return new Vector2s(b.x - a.x, b.y - a.y);
        }

        /// <summary>Canonical ring key of a stored key: a sector centre's own position back through Of
        /// (normal worlds return the key untouched).</summary>
        internal static Vector2s Norm(Vector2s key)
        {
            // On a ring a stored key is sent to its sector position and back, so different keys
            // that name the same sector compare equal afterwards.
            return Ring ? Of(Pos(key)) : key;
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, List<ZDO>>> s_loadingObjects = LoadingRef();

        /// <summary>Vanilla's set of zones whose ZDOs are still being spawned (location/dungeon spawns inside
        /// the zone). Private and possibly absent: the fix then stays off.</summary>
        private static HarmonyLib.AccessTools.FieldRef<ZoneSystem, Dictionary<Vector2s, List<ZDO>>> LoadingRef()
        {
            try
            {
                return HarmonyLib.AccessTools.FieldRefAccess<ZoneSystem, Dictionary<Vector2s, List<ZDO>>>("m_loadingObjectsInZones");
            }
            catch (Exception e)
            {
                // A null field ref turns the spawning-location check off. VanillaLoadingObjects
                // then always answers false.
                EasyBakeLog.Info($"[ZoneFlip] vanilla's m_loadingObjectsInZones not found ({e.Message}): zones count as unloaded while they spawn locations, as before");
                return null;
            }
        }

        internal static bool ZoneLoadedIgnoresObjectLoading =>
            BelriNiaPlugin.ZoneLoadedIgnoresObjectLoading == null
            || BelriNiaPlugin.ZoneLoadedIgnoresObjectLoading.Value;

        /// <summary>Whether vanilla is still spawning objects in the zone.</summary>
        internal static bool VanillaLoadingObjects(ZoneSystem zs, Vector2s key)
        {
            if (zs == null || s_loadingObjects == null)
            {
                return false;
            }
            Dictionary<Vector2s, List<ZDO>> d = s_loadingObjects(zs);
            // False when the field was not found, when no ZoneSystem is given, or when the key is
            // not being spawned.
            return d != null && d.ContainsKey(key);
        }

        /// <summary>Vanilla IsZoneLoaded; on a ring, whether the key is within the near simulation distance.</summary>
        internal static bool Loaded(ZoneSystem zs, Vector2s key)
        {
            return Loaded(zs, key, false);
        }

        /// <summary>Same as <see cref="Loaded(ZoneSystem, Vector2s)"/>, but if enabled also counts zones whose
        /// own location/dungeon spawn is still running as loaded.</summary>
        internal static bool StillLoaded(ZoneSystem zs, Vector2s key)
        {
            return Loaded(zs, key, true);
        }

        private static bool Loaded(ZoneSystem zs, Vector2s key, bool stillActive)
        {
            if (!Ring)
            {
                if (zs == null)
                {
                    return false;
                }
                if (zs.IsZoneLoaded(key))
                {
                    return true;
                }
                if (!stillActive)
                {
                    return false;
                }
                // Only StillLoaded reaches this. A zone still spawning a location or dungeon
                // counts as loaded unless the config entry is off. A missing config entry counts
                // as on.
                if (ZoneLoadedIgnoresObjectLoading && s_loadingObjects != null)
                {
                    Dictionary<Vector2s, List<ZDO>> d = s_loadingObjects(zs);
                    if (d != null && d.ContainsKey(key))
                    {
                        s_keptLoaded++;
                        float now = Time.unscaledTime;
                        // Logs on the first kept zone, then at most every 30 s. The count keeps
                        // growing and is never reset.
                        if (s_keptLoaded == 1 || now >= s_keptSayNext)
                        {
                            s_keptSayNext = now + 30f;
                            EasyBakeLog.InfoFirst("ZoneLoad kept", $"[ZoneLoad] kept {s_keptLoaded} zone check(s) loaded while the game was still spawning a location / dungeon in the zone (last zone {key})");
                        }
                        return true;
                    }
                }
                return false;
            }
            ZNet znet = ZNet.instance;
            if (znet == null)
            {
                return false;
            }
            // On a ring, loaded means within the near simulation distance on both key axes of the
            // ring delta, a square around the reference position. Example: distance 2 gives (2,-1)
            // loaded and (3,0) not.
            Vector2s off = Delta(Of(znet.GetReferencePosition()), key);
            int dist = znet.GetSyncedSimulationDistance().NearSimulationDistance;
            return Mathf.Abs(off.x) <= dist && Mathf.Abs(off.y) <= dist;
        }

        /// <summary>Squared distance from the viewer to a key's nearest edge (0 if inside), for CellLod.</summary>
        internal static float NearestSqr(Vector2s key, Vector3 viewer)
        {
            Vector3 c = Pos(key);
            if (Ring)
            {
                // Ring sectors are measured as a round distance from the centre minus a fixed
                // radius, not as a box.
                float d = Mathf.Max(0f, Vector3.Distance(viewer, c) - 45.248f);
                return d * d;
            }
            // Off the ring a key covers a 64 m square around its centre. Example: a viewer 40 m
            // from the centre in x and 10 m in z gives dx 8, dz 0 and a result of 64.
            float dx = Mathf.Max(0f, Mathf.Abs(viewer.x - c.x) - 32f);
            float dz = Mathf.Max(0f, Mathf.Abs(viewer.z - c.z) - 32f);
            return dx * dx + dz * dz;
        }

        private static int s_keptLoaded;
        private static float s_keptSayNext;
    }

    /// <summary>
    /// Snow exposure per baked position, remembered for 30 s.
    /// Keying on the rounded quarter metre keeps small differences from splitting one spot into two cache lines.
    /// </summary>
    internal static class ExposureCache
    {
        private struct Key : IEquatable<Key>
        {
            public int Prefab;
            public int X;
            public int Y;
            public int Z;
            public bool Equals(Key o) => Prefab == o.Prefab && X == o.X && Y == o.Y && Z == o.Z;
            public override bool Equals(object obj) => obj is Key k && Equals(k);
            /// <summary>
            /// Multiplication wraps on overflow in the default unchecked context; equality still
            /// decides matches.
            /// </summary>
            public override int GetHashCode() => ((Prefab * 486187739 + X) * 486187739 + Y) * 486187739 + Z;
        }

        private static readonly Dictionary<Key, (float Value, float Expiry)> s_cache = new Dictionary<Key, (float, float)>();
        private static readonly List<Key> s_evict = new List<Key>();
        private const float LifeSeconds = 30f;
        private const int MaxEntries = 20000;
        private static int s_hits;
        private static int s_misses;
        private static float s_nextReport;

        // Report H counters: how often the 30 s window held an answer and how often a cast had to run.
        private static int c_hits;
        private static int c_misses;
        private static int c_expired;
        private static int c_evicted;
        private static int c_cleared;
        private static int c_verified;
        private static int c_mismatch;
        private static int s_hitSerial;
        private static long c_missTicks;
        private static long c_worstCastTicks;
        private static int c_slowCasts;
        private static readonly long OneMsTicks = System.Diagnostics.Stopwatch.Frequency / 1000L;
        /// <summary>One hit in this many is cross-checked against a fresh cast and counted as a mismatch
        /// when its dry flag differs.</summary>
        private const int VerifyEvery = 64;

        internal static float Get(int prefab, Vector3 top, Vector3 up)
        {
            float now = Time.unscaledTime;
            // Rounding each axis at four per metre buckets positions by the quarter metre.
            // Example: x 10.13 gives 40.52, which rounds to 41, and x 10.20 gives 40.8, also 41,
            // so both share one entry. The up direction is not part of the key.
            var key = new Key { Prefab = prefab, X = Mathf.RoundToInt(top.x * 4f), Y = Mathf.RoundToInt(top.y * 4f), Z = Mathf.RoundToInt(top.z * 4f) };
            if (s_cache.TryGetValue(key, out var hit))
            {
                if (hit.Expiry > now)
                {
                    s_hits++;
                    c_hits++;
                    Report(now);
                    // Every 64th hit costs one extra cast to measure how far stale entries drift
                    // within the 30 s window.
                    if (++s_hitSerial >= VerifyEvery)
                    {
                        s_hitSerial = 0;
                        float fresh = SnowFeed.ExposureAt(top, up);
                        c_verified++;
                        // Only the dry flag (at or below 0.001) is compared, not the value. The
                        // cached value is returned even when the fresh cast disagrees.
                        if ((fresh <= 0.001f) != (hit.Value <= 0.001f))
                        {
                            c_mismatch++;
                        }
                    }
                    return hit.Value;
                }
                c_expired++;
            }
            // The ceiling is checked before inserting, also when the key already exists but has
            // expired.
            if (s_cache.Count >= MaxEntries)
            {
                MakeRoom(now);
            }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            float value = SnowFeed.ExposureAt(top, up);
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            c_missTicks += dt;
            if (dt > c_worstCastTicks)
            {
                c_worstCastTicks = dt;
            }
            // OneMsTicks is one millisecond in Stopwatch ticks, so this counts casts of 1 ms or
            // more.
            if (dt >= OneMsTicks)
            {
                c_slowCasts++;
            }
            // Expired entries are overwritten here or removed by MakeRoom, never on read.
            s_cache[key] = (value, now + LifeSeconds);
            s_misses++;
            c_misses++;
            Report(now);
            return value;
        }

        /// <summary>Evicts what the 30 s rule has already aged away, then clears everything if the
        /// dictionary is still at its ceiling.</summary>
        private static void MakeRoom(float now)
        {
            s_evict.Clear();
            foreach (var kv in s_cache)
            {
                if (kv.Value.Expiry <= now)
                {
                    s_evict.Add(kv.Key);
                }
            }
            for (int i = 0; i < s_evict.Count; i++)
            {
                s_cache.Remove(s_evict[i]);
            }
            c_evicted += s_evict.Count;
            s_evict.Clear();
            // When nothing had expired, the whole cache is dropped, so the next lookups all cast
            // again.
            if (s_cache.Count >= MaxEntries)
            {
                s_cache.Clear();
                c_cleared++;
            }
        }

        /// <summary>Report H: this block's cache traffic plus the roof-ray cast time, then zero the block.</summary>
        internal static string Take30s()
        {
            double castMs = c_missTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            double worstMs = c_worstCastTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            string line = $"roof tests: {c_hits} cached, {c_misses} cast ({castMs:0.0} ms in casts, " +
                $"slowest single cast {worstMs:0.00} ms, {c_slowCasts} cast(s) of 1 ms or more; " +
                $"exposure from {SnowFeed.ExposureOwner}), " +
                $"{c_expired} expired, {c_evicted} evicted, {c_cleared} full clear(s), {s_cache.Count} held; " +
                $"dry flag re-checked {c_verified}, mismatches {c_mismatch}";
            // Only the 30 s block counters reset. The held entries and the 2-minute counters stay.
            c_hits = c_misses = c_expired = c_evicted = c_cleared = c_verified = c_mismatch = 0;
            c_missTicks = 0L;
            c_worstCastTicks = 0L;
            c_slowCasts = 0;
            return line;
        }

        private static void Report(float now)
        {
            if (now < s_nextReport)
            {
                return;
            }
            // s_nextReport starts at 0, so the first lookup that reaches here logs at once. After
            // that it logs at most every 2 minutes, and only with traffic.
            s_nextReport = now + 120f;
            if (s_hits + s_misses == 0)
            {
                return;
            }
            EasyBakeLog.Debug($"[Snow] roof tests: {s_hits} cached, {s_misses} cast in the last 2 min ({s_cache.Count} spots held)");
            s_hits = s_misses = 0;
        }
    }
}
