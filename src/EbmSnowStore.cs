/*
 * Keeps snow values that other code pushes per piece (cover and wet amount, shape, cap join, cap
 * variant and cap level), keyed by piece identity and tied to the instance group and zone
 * coordinate that announced the piece. Announce records which group owns each piece and carries
 * values across a reannounce of the same zone. A counted Unload parks the zone's cap values so its
 * next Announce can take them back; parks are bounded by age and by total entry count. Setters
 * resolve a ZDOID to its owning group through TryOwner and bump that group's counters or
 * generation numbers so drawing rebuilds, while getters read the dictionaries directly. A hold
 * keeps a newly announced zone drawing plain until pushed answers arrive, and PumpHolds releases
 * it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // External snow values by piece, pushed by other mods through the API. Every value is keyed by the
    // piece's identity and belongs to the baked zone that announced that piece; a zone's cap values are
    // parked when it unloads and put back when the zone is announced again.
    internal static class EbmSnowStore
    {
        // x is the cover amount, y the wet scale.
        private static readonly Dictionary<MeshBaker.PieceIdentity, Vector2> s_snow = new Dictionary<MeshBaker.PieceIdentity, Vector2>();
        /// <summary>
        /// Shape value per piece, always within 0 to 3 after EncodeClamp; ShapeLookZ hands it out
        /// plus one, so that 0 can mean no shape.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, float> s_shape = new Dictionary<MeshBaker.PieceIdentity, float>();
        /// <summary>
        /// Scratch used only inside Announce to carry shape values across a reannounce of the same
        /// zone.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, float> s_keepShape = new Dictionary<MeshBaker.PieceIdentity, float>();
        /// <summary>
        /// Current owning group and zone coordinate of each piece. Setters refuse a piece with no
        /// entry here. A later announce of another zone overwrites the entry, which is why Unload
        /// removes it only when the coordinate still matches.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, (ZoneInstanceGroup, Vector2s)> s_owner = new Dictionary<MeshBaker.PieceIdentity, (ZoneInstanceGroup, Vector2s)>();

        // Per zone, what is in the dictionaries above right now, so unload and wholesale clear do not walk
        // every key.
        private sealed class Zone
        {
            /// <summary>
            /// Unscaled time of this announce, used for the 60 s hold cap and the one-second
            /// reannounce delay.
            /// </summary>
            public float AnnouncedAt;
            public readonly List<MeshBaker.PieceIdentity> Ids = new List<MeshBaker.PieceIdentity>();              // everything the bake contained
            public readonly List<MeshBaker.PieceIdentity> Stored = new List<MeshBaker.PieceIdentity>();           // only the ones an answer stored
            /// <summary>
            /// Instance groups of the bake; Announce, Unload and DropAllAndReannounce bump their
            /// CapAnnounceGen.
            /// </summary>
            public readonly List<ZoneInstanceGroup> Groups = new List<ZoneInstanceGroup>();
        }

        /// <summary>
        /// Announced zones by coordinate; a zone counts as announced exactly while it has an entry
        /// here.
        /// </summary>
        private static readonly Dictionary<Vector2s, Zone> s_zones = new Dictionary<Vector2s, Zone>();
        /// <summary>
        /// Reverse map from group to coordinate, so GroupMembershipChanged can find the zone to
        /// queue.
        /// </summary>
        private static readonly Dictionary<ZoneInstanceGroup, Vector2s> s_groupZone = new Dictionary<ZoneInstanceGroup, Vector2s>();
        /// <summary>
        /// Zones queued for a reannounce, each with the earliest time it may happen; TakeDue hands
        /// out and removes those that are due.
        /// </summary>
        private static readonly Dictionary<Vector2s, float> s_pending = new Dictionary<Vector2s, float>();

        /// <summary>
        /// Scratch used inside Announce to carry cover values across a reannounce.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, Vector2> s_keep = new Dictionary<MeshBaker.PieceIdentity, Vector2>();
        /// <summary>
        /// Reused list returned by TakeDue; its contents change on the next call.
        /// </summary>
        private static readonly List<Vector2s> s_dueScratch = new List<Vector2s>();

        // Cap join: level, edge flags and coverage neighbours by piece.
        private static readonly Dictionary<MeshBaker.PieceIdentity, (float, Vector4, Vector4)> s_caps = new Dictionary<MeshBaker.PieceIdentity, (float, Vector4, Vector4)>();
        /// <summary>
        /// Only nonzero variants are stored, so a missing key reads as variant 0.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, int> s_capVariant = new Dictionary<MeshBaker.PieceIdentity, int>();
        /// <summary>
        /// Carried variants, filled in Announce and read again by ParkLeavers before Announce
        /// clears them.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, int> s_keepVariant = new Dictionary<MeshBaker.PieceIdentity, int>();
        private static readonly Dictionary<MeshBaker.PieceIdentity, float> s_capLevel = new Dictionary<MeshBaker.PieceIdentity, float>();
        /// <summary>
        /// Carried cap levels; same lifetime as the carried variants.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, float> s_keepCapLevel = new Dictionary<MeshBaker.PieceIdentity, float>();
        // Cap values of zones that unloaded, keyed by zone so a later announce of that zone takes back only its own.
        private static readonly Dictionary<Vector2s, Parked> s_parked = new Dictionary<Vector2s, Parked>();
        /// <summary>
        /// Carried cap joins; same lifetime as the carried variants.
        /// </summary>
        private static readonly Dictionary<MeshBaker.PieceIdentity, (float, Vector4, Vector4)> s_keepJoin = new Dictionary<MeshBaker.PieceIdentity, (float, Vector4, Vector4)>();
        private static readonly List<Vector2s> s_parkScratch = new List<Vector2s>();

        // Parked pieces a restore could not hand to their zone, carried into the next park.
        private static readonly HashSet<MeshBaker.PieceIdentity> s_leaverSeen = new HashSet<MeshBaker.PieceIdentity>();
        /// <summary>
        /// Filled by RestoreParked with parked items whose piece this zone does not own, then
        /// emptied by ParkLeavers within the same Announce.
        /// </summary>
        private static readonly List<(MeshBaker.PieceIdentity id, (float, Vector4, Vector4) join, bool hasCap, int variant, float level, bool hasLevel)> s_unrestored
            = new List<(MeshBaker.PieceIdentity, (float, Vector4, Vector4), bool, int, float, bool)>();
        /// <summary>
        /// Park time of the park those unrestored items came from, so parking them again keeps
        /// their original age.
        /// </summary>
        private static float s_unrestoredAt;

        /// <summary>
        /// Parks older than this many seconds are dropped by ParkBounds.
        /// </summary>
        private const float ParkSeconds = 600f;
        /// <summary>
        /// Total parked items above which ParkBounds drops the oldest parks of other zones.
        /// </summary>
        private const int ParkCap = 300000;

        /// <summary>
        /// SetPiece calls for ZDOs that have no owner; this and the counters below are reset after
        /// each Summary log.
        /// </summary>
        private static int s_unknown;
        private static int s_set;
        private static int s_keyMiss;      // of those, in an announced zone with no matching piece key
        private static string s_keyMissSample;

        /// <summary>
        /// Set once SetPiece stores a value. Until then HoldPlain never holds, so with no pushing
        /// mod nothing waits.
        /// </summary>
        private static bool s_pusherSeen;
        /// <summary>
        /// Starts far in the past so OwnerAnswering is false before the first push.
        /// </summary>
        private static float s_lastPushAt = -1000f;
        internal static int Pieces => s_snow.Count;
        /// <summary>
        /// Bumped by Clear so other code can notice that everything was dropped at once.
        /// </summary>
        internal static int ClearGen;

        /// <summary>
        /// KeptPieces and KeptZones are counted by RestoreParked, ParkDropped by ParkBounds.
        /// </summary>
        internal static int KeptPieces, KeptZones, ParkDropped;
        /// <summary>
        /// Running total of items across all parks, kept in step with every add and removal;
        /// ParkBounds compares it to ParkCap.
        /// </summary>
        private static int s_parkedEntries;
        private static int s_announced, s_unloaded;
        private static float s_nextLog;

        /// <summary>
        /// When this is off, HoldPlain never holds.
        /// </summary>
        internal static ConfigEntry<bool> WaitForPushed;

        /// <summary>
        /// Least delay between a zone's announce and its queued reannounce.
        /// </summary>
        private const float ReannounceSeconds = 1f;
        /// <summary>
        /// Length of the first hold after each announce.
        /// </summary>
        private const float HoldSeconds = 3f;
        private const float OwnerQuietSeconds = 5f;      // pushes older than this mean no live mod answering
        /// <summary>
        /// A hold is released this long after its announce, even while pushes keep arriving.
        /// </summary>
        private const float MaxHoldSeconds = 60f;
        /// <summary>
        /// Held zones and the end of their first hold; past that time a zone stays held only while
        /// some owner keeps pushing, until PumpHolds removes it.
        /// </summary>
        private static readonly Dictionary<Vector2s, float> s_holdEnd = new Dictionary<Vector2s, float>();
        private static readonly List<Vector2s> s_holdScratch = new List<Vector2s>();
        /// <summary>
        /// Released holds that still missed answers, split below by reason for Summary.
        /// </summary>
        private static int w_holdTimedOut;
        private static int w_holdExtended;
        private static int w_holdQuiet;
        private static int w_holdCapped;

        private static int w_held;
        private static int w_dropped;

        internal static void Bind(ConfigFile config)
        {
            // The entry is made through EbmConfigMove under the snow section, with a default of
            // true.
            WaitForPushed = EbmConfigMove.Bind(config, "08 - Snow And Seasons", "WaitForPushedSnow", true,
                "A baked building whose snow mod answers per piece draws plain for up to 3 s until that answer arrives, instead of the area's snow amount (which can show snow the real piece does not have). A fix.");
        }

        // Called when a zone's bake is ready: takes over the zone's pieces, carries the values an earlier
        // announce of the same zone held, and returns the ZDO ids of the live pieces.
        internal static ZDOID[] Announce(Vector2s coord, MeshBaker.BakeResult bake, Dictionary<MeshBaker.PieceIdentity, ZDO> liveZdos)
        {
            // An announce satisfies any queued reannounce of this zone.
            s_pending.Remove(coord);
            s_keep.Clear();
            // On a reannounce, copy the zone's values before the uncounted Unload below wipes
            // them. Cover comes only from Stored ids; the other kinds come from every id in the
            // old bake.
            if (s_zones.TryGetValue(coord, out var previous))
            {
                foreach (var id in previous.Stored)
                    if (s_snow.TryGetValue(id, out var amount)) s_keep[id] = amount;
                s_keepShape.Clear();
                foreach (var id in previous.Ids)
                    if (s_shape.TryGetValue(id, out var shape)) s_keepShape[id] = shape;
                s_keepVariant.Clear();
                foreach (var id in previous.Ids)
                    if (s_capVariant.TryGetValue(id, out var variant)) s_keepVariant[id] = variant;
                s_keepCapLevel.Clear();
                foreach (var id in previous.Ids)
                    if (s_capLevel.TryGetValue(id, out var level)) s_keepCapLevel[id] = level;
                s_keepJoin.Clear();
                foreach (var id in previous.Ids)
                    if (s_caps.TryGetValue(id, out var join)) s_keepJoin[id] = join;
                // The uncounted Unload neither parks, nor counts an unload, nor touches pending.
                Unload(coord, false);
            }

            // Every announce starts a fresh 3 s hold, even when the bake has no groups.
            var zone = new Zone { AnnouncedAt = Time.unscaledTime };
            s_holdEnd[coord] = Time.unscaledTime + HoldSeconds;
            s_zones[coord] = zone;
            var groups = bake != null ? bake.InstanceGroups : null;
            if (groups != null)
            {
                foreach (var g in groups)
                {
                    if (g == null) continue;
                    zone.Groups.Add(g);
                    s_groupZone[g] = coord;
                    var ids = g.Identities;
                    for (int i = 0; i < ids.Count; i++)
                    {
                        // Overwrites any earlier owner, so a piece also in another zone now
                        // belongs here.
                        s_owner[ids[i]] = (g, coord);
                        zone.Ids.Add(ids[i]);
                    }
                }
            }

            // Carried cover returns only for pieces this bake still owns; a piece gone from the
            // bake loses its value. Each restored piece is counted in its group's ExtCount and
            // added to Stored again.
            foreach (var kv in s_keep)
            {
                if (!OwnedIn(kv.Key, coord, out var group)) continue;
                s_snow[kv.Key] = kv.Value;
                zone.Stored.Add(kv.Key);
                group.ExtCount++;
                group.ExternalLooksChanged();
            }
            s_keep.Clear();
            foreach (var kv in s_keepShape)
            {
                // Ids that already have a shape value keep it and are not counted twice.
                if (!OwnedIn(kv.Key, coord, out var group) || s_shape.ContainsKey(kv.Key)) continue;
                s_shape[kv.Key] = kv.Value;
                group.ShapeCount++;
                group.ShapeLooksChanged();
            }
            s_keepShape.Clear();
            // Variant, level and join only fill gaps. Pieces that left the bake are parked by
            // ParkLeavers below.
            foreach (var kv in s_keepVariant)
                if (OwnedIn(kv.Key, coord, out _) && !s_capVariant.ContainsKey(kv.Key)) s_capVariant[kv.Key] = kv.Value;
            foreach (var kv in s_keepCapLevel)
                if (OwnedIn(kv.Key, coord, out _) && !s_capLevel.ContainsKey(kv.Key)) s_capLevel[kv.Key] = kv.Value;
            foreach (var kv in s_keepJoin)
                if (OwnedIn(kv.Key, coord, out _) && !s_caps.ContainsKey(kv.Key)) s_caps[kv.Key] = kv.Value;

            // Order matters: RestoreParked fills only what the carried values left empty and fills
            // s_unrestored, which ParkLeavers consumes. ParkLeavers also reads the carried join,
            // variant and level, so those are cleared only after it.
            RestoreParked(coord);
            ParkLeavers(coord);
            s_keepJoin.Clear();
            s_keepVariant.Clear();
            s_keepCapLevel.Clear();
            s_announced++;
            // Tells each group that its zone was announced again.
            foreach (var g in zone.Groups) if (g != null) g.CapAnnounceGen++;

            // Returns the ZDO ids of this zone's pieces found in liveZdos; the result is empty
            // when there are none or the map is null.
            if (zone.Ids.Count == 0 || liveZdos == null) return Array.Empty<ZDOID>();
            var live = new List<ZDOID>(zone.Ids.Count);
            foreach (var id in zone.Ids)
                if (liveZdos.TryGetValue(id, out var zdo) && zdo != null) live.Add(zdo.m_uid);
            return live.ToArray();
        }

        /// <summary>
        /// True only when the piece's current owner is this coordinate with a non-null group.
        /// </summary>
        private static bool OwnedIn(MeshBaker.PieceIdentity id, Vector2s coord, out ZoneInstanceGroup group)
        {
            if (s_owner.TryGetValue(id, out var o) && o.Item2.Equals(coord) && o.Item1 != null)
            {
                group = o.Item1;
                return true;
            }
            group = null;
            return false;
        }

        /// <summary>
        /// Returns false for a zone that was not announced. A counted unload first parks the cap
        /// values, then removes cover for Stored ids, decrementing ExtCount but never below zero.
        /// It removes shape, cap and owner entries for every id, with the owner entry removed only
        /// if it still points at this coordinate.
        /// </summary>
        internal static bool Unload(Vector2s coord, bool count = true)
        {
            if (!s_zones.TryGetValue(coord, out var zone)) return false;
            if (count) Park(coord, zone);
            foreach (var id in zone.Stored)
            {
                if (s_snow.Remove(id) && s_owner.TryGetValue(id, out var o) && o.Item1 != null && o.Item1.ExtCount > 0)
                {
                    o.Item1.ExtCount--;
                    o.Item1.ExternalLooksChanged();
                }
            }
            foreach (var id in zone.Ids)
            {
                if (s_shape.Remove(id) && s_owner.TryGetValue(id, out var so) && so.Item1 != null && so.Item1.ShapeCount > 0)
                    so.Item1.ShapeCount--;
                if (s_owner.TryGetValue(id, out var o) && o.Item2.Equals(coord)) s_owner.Remove(id);
                s_caps.Remove(id);
                s_capVariant.Remove(id);
                s_capLevel.Remove(id);
            }
            foreach (var g in zone.Groups)
                if (s_groupZone.TryGetValue(g, out var gc) && gc.Equals(coord)) s_groupZone.Remove(g);
            s_zones.Remove(coord);
            s_holdEnd.Remove(coord);
            // The uncounted call from Announce has already removed pending, so only a counted
            // unload clears it.
            if (count)
            {
                s_unloaded++;
                s_pending.Remove(coord);
            }
            // Groups learn that their zone is gone.
            foreach (var g in zone.Groups) if (g != null) g.CapAnnounceGen++;
            return true;
        }

        internal static void Clear()
        {
            // Drops all values, zones, parks, queues and holds at once. Groups are not called;
            // ClearGen is the signal.
            ClearGen++;
            s_owner.Clear();
            s_snow.Clear();
            s_shape.Clear();
            s_keepShape.Clear();
            s_caps.Clear();
            s_capVariant.Clear();
            s_keepVariant.Clear();
            s_capLevel.Clear();
            s_keepCapLevel.Clear();
            s_keepJoin.Clear();
            s_parked.Clear();
            s_parkedEntries = 0;
            s_zones.Clear();
            s_groupZone.Clear();
            s_pending.Clear();
            s_holdEnd.Clear();
        }

        internal static List<Vector2s> TakeDue(float now)
        {
            s_dueScratch.Clear();
            // Due means a queued time at or before now. Entries are removed after the loop, since
            // a dictionary cannot change while it is enumerated.
            if (s_pending.Count == 0) return s_dueScratch;
            foreach (var kv in s_pending)
                if (kv.Value <= now) s_dueScratch.Add(kv.Key);
            for (int i = 0; i < s_dueScratch.Count; i++) s_pending.Remove(s_dueScratch[i]);
            return s_dueScratch;
        }

        // The single gate the handlers' HoldPlain checks consult.
        internal static bool HoldPlain(MeshBaker.PieceIdentity id)
        {
            // No hold before any push, with the option off, or with no held zone; a piece whose
            // zone is not held is drawn normally. Example: announced at 100, so the hold ends at
            // 103. At 102 it holds. At 104 with the last push at 101 (3 s ago, under 5) it still
            // holds. At 107 with no further push it does not.
            if (!s_pusherSeen || (WaitForPushed != null && !WaitForPushed.Value) || s_holdEnd.Count == 0) return false;
            if (!s_owner.TryGetValue(id, out var g) || !s_holdEnd.TryGetValue(g.Item2, out var end)) return false;
            if (Time.unscaledTime >= end && !OwnerAnswering(Time.unscaledTime)) return false;
            w_held++;
            return true;
        }

        // Releases held zones whose owner stopped answering, whose hold reached the cap, or whose pieces all answered.
        internal static void PumpHolds(float now)
        {
            // The shape log rides along on this call.
            ShapeSummary(now);
            if (s_holdEnd.Count == 0) return;
            s_holdScratch.Clear();
            bool answering = OwnerAnswering(now);
            foreach (var kv in s_holdEnd)
            {
                // Zones whose first hold has not ended stay held. After that, a zone is released
                // when no push came in the last 5 s, 60 s have passed since its announce, or
                // Stored has reached the number of Ids. A zone missing from s_zones is released
                // only when pushes stop.
                if (now < kv.Value) continue;
                bool capped = s_zones.TryGetValue(kv.Key, out var capZ) && now - capZ.AnnouncedAt >= MaxHoldSeconds;
                bool full = capZ != null && capZ.Stored.Count >= capZ.Ids.Count;
                if (!answering || capped || full) s_holdScratch.Add(kv.Key);
            }
            for (int i = 0; i < s_holdScratch.Count; i++)
            {
                var coord = s_holdScratch[i];
                s_holdEnd.Remove(coord);
                if (s_zones.TryGetValue(coord, out var zone))
                {
                    // A release that still lacks answers is counted by age. At 60 s or more it
                    // counts as capped, over 3.5 s as extended, and otherwise as quiet. For
                    // example, announced at 100 and released at 103.2 counts as quiet.
                    if (zone.Stored.Count < zone.Ids.Count)
                    {
                        w_holdTimedOut++;
                        if (now - zone.AnnouncedAt >= MaxHoldSeconds) w_holdCapped++;
                        else if (now - zone.AnnouncedAt > 3.5f) w_holdExtended++;
                        else w_holdQuiet++;
                    }
                    // Groups redraw, now with pushed values or the area amount.
                    foreach (var g in zone.Groups) g?.MarkSnowDirty();
                    EbmChurn.NoteHoldReleased();
                }
            }
        }

        internal static int HoldCount => s_holdEnd.Count;

        // Drops every pushed value and queues every announced zone for a reannounce.
        internal static void DropAllAndReannounce()
        {
            // Drops all parks, plus cover and shape values for every announced zone; cap join,
            // variant and level are kept. Each zone is queued due immediately.
            s_parked.Clear();
            s_parkedEntries = 0;
            if (s_zones.Count == 0) return;
            float now = Time.unscaledTime;
            foreach (var kv in s_zones)
            {
                var zone = kv.Value;
                foreach (var g in zone.Groups) if (g != null) g.CapAnnounceGen++;
                foreach (var id in zone.Stored)
                {
                    if (s_snow.Remove(id))
                    {
                        w_dropped++;
                        if (s_owner.TryGetValue(id, out var go) && go.Item1 != null && go.Item1.ExtCount > 0) { go.Item1.ExtCount--; go.Item1.ExternalLooksChanged(); }
                    }
                }
                zone.Stored.Clear();
                foreach (var id in zone.Ids)
                    if (s_shape.Remove(id) && s_owner.TryGetValue(id, out var go) && go.Item1 != null)
                    { if (go.Item1.ShapeCount > 0) go.Item1.ShapeCount--; go.Item1.ShapeLooksChanged(); }
                s_pending[kv.Key] = now;
            }
        }

        /// <summary>
        /// True while a shape callback is registered.
        /// </summary>
        internal static bool ShapeSourceOn => s_shapeSource != null;

        /// <summary>
        /// Gives a shape value for a world position; set to null after it throws.
        /// </summary>
        private static Func<Vector3, float> s_shapeSource;
        private static int s_shapeUpdates, s_amountPushes;
        private static float s_nextShapeLog;

        internal static void RegisterShapeSource(Func<Vector3, float> shapeAt)
        {
            // Registering the same delegate again does nothing; any other value, null included,
            // makes every announced group refresh its shape.
            if (s_shapeSource == shapeAt) return;
            s_shapeSource = shapeAt;
            foreach (var z in s_zones) foreach (var g in z.Value.Groups) g?.ShapeLooksChanged();
        }

        internal static void NoteAmountPush() { s_amountPushes++; }

        /// <summary>
        /// NaN or values at or below 0 become 0, and anything above 3 becomes 3. For example, 4.2
        /// gives 3, -1 gives 0 and infinity gives 3.
        /// </summary>
        private static float EncodeClamp(float encoded) =>
            float.IsNaN(encoded) || encoded <= 0f ? 0f : Mathf.Min(encoded, 3f);

        /// <summary>
        /// Returns false for an unowned piece and true otherwise. A new key raises the group's
        /// ShapeCount, and an unchanged value returns early without any notification.
        /// </summary>
        internal static bool SetShape(ZDOID id, float encoded)
        {
            if (!TryOwner(id, out var key, out var owner)) return false;
            float stored = EncodeClamp(encoded);
            bool had = s_shape.TryGetValue(key, out var old);
            if (had && old == stored) return true;
            s_shape[key] = stored;
            if (!had) owner.Item1.ShapeCount++;
            owner.Item1.ShapeLooksChanged();
            s_shapeUpdates++;
            EbmChurn.NoteShape();
            return true;
        }

        /// <summary>
        /// Returns 0 for no shape, otherwise the stored value plus one, so a stored 0 gives 1.
        /// Without a stored value it asks the callback, but only for a piece owned by this same
        /// group, then caches the answer. For example, a callback answer of 1.5 is stored as 1.5
        /// and returned as 2.5.
        /// </summary>
        internal static float ShapeLookZ(ZoneInstanceGroup group, MeshBaker.PieceIdentity id, Vector3 pos)
        {
            if (s_shape.TryGetValue(id, out var v)) return v + 1f;
            var src = s_shapeSource;
            if (src == null || !s_owner.TryGetValue(id, out var o) || o.Item1 != group) return 0f;
            float s;
            try { s = src(pos); } catch (Exception ex) { EasyBakeLog.Warn("[Snow] the snow shape source threw, shape mode off until it registers again: " + ex.Message); s_shapeSource = null; return 0f; }
            if (float.IsNaN(s) || float.IsInfinity(s) || s < 0f) return 0f;
            v = EncodeClamp(s);
            s_shape[id] = v;
            group.ShapeCount++;
            return v + 1f;
        }

        /// <summary>
        /// Logs at most every 30 s. When nothing happened, it only resets the amount count.
        /// </summary>
        private static void ShapeSummary(float now)
        {
            if (now < s_nextShapeLog) return;
            s_nextShapeLog = now + 30f;
            if (s_shape.Count == 0 && s_shapeUpdates == 0 && s_shapeSource == null) { s_amountPushes = 0; return; }
            EasyBakeLog.Debug("[Snow] shape mode: " + s_shape.Count + " pieces with a shape value, " + s_shapeUpdates + " shape updates, " + s_amountPushes + " amount pushes last 30 s");
            s_shapeUpdates = 0; s_amountPushes = 0;
        }

        /// <summary>
        /// Both values are clamped to 0 to 1. The push time is recorded before the unchanged-value
        /// check, so repeated identical pushes still keep OwnerAnswering true and holds alive.
        /// </summary>
        internal static bool SetPiece(ZDOID id, float snowCover, float wetScale)
        {
            if (!TryOwner(id, out var key, out var owner)) { s_unknown++; Summary(); return false; }
            var v = new Vector2(Mathf.Clamp01(snowCover), Mathf.Clamp01(wetScale));
            s_lastPushAt = Time.unscaledTime;
            bool present = s_snow.TryGetValue(key, out var prev);
            if (present && prev == v) return true;
            s_snow[key] = v;
            s_pusherSeen = true;
            // Only a piece's first value raises ExtCount and enters Stored, so Stored holds no
            // duplicates.
            if (!present)
            {
                owner.Item1.ExtCount++;
                if (s_zones.TryGetValue(owner.Item2, out var zone)) zone.Stored.Add(key);
            }
            owner.Item1.ExternalLooksChanged();
            s_set++;
            s_amountPushes++;
            EbmChurn.NotePush();
            Summary();
            return true;
        }

        /// <summary>
        /// Global, not per zone: any push in the last 5 s counts for every held zone.
        /// </summary>
        private static bool OwnerAnswering(float now) => now - s_lastPushAt < OwnerQuietSeconds;

        /// <summary>
        /// Returns 0 when the piece has no override.
        /// </summary>
        internal static int CapVariantOf(MeshBaker.PieceIdentity id) =>
            s_capVariant.Count > 0 && s_capVariant.TryGetValue(id, out var v) ? v : 0;

        internal static bool TryGetCapSnowLevel(MeshBaker.PieceIdentity id, out float level)
        {
            if (s_caps.TryGetValue(id, out var j)) { level = j.Item1; return true; }
            level = 0f;
            return false;
        }

        internal static bool TryGetCapJoin(MeshBaker.PieceIdentity id, out Vector4 edges, out Vector4 neighbours)
        {
            if (s_caps.TryGetValue(id, out var j))
            { edges = j.Item2; neighbours = j.Item3; return true; }
            edges = Vector4.zero; neighbours = Vector4.zero; return false;
        }

        internal static bool TryGet(MeshBaker.PieceIdentity id, out Vector2 v) => s_snow.TryGetValue(id, out v);

        /// <summary>
        /// One zone's parked cap values with the time they were parked; the flags tell whether join
        /// and level were present, since their slots then hold defaults.
        /// </summary>
        private sealed class Parked
        {
            public float At;
            public readonly List<(MeshBaker.PieceIdentity id, (float, Vector4, Vector4) join, bool hasCap, int variant, float level, bool hasLevel)> Items
                = new List<(MeshBaker.PieceIdentity, (float, Vector4, Vector4), bool, int, float, bool)>();
        }

        internal static bool TryGetCapLevel(MeshBaker.PieceIdentity id, out float level)
        {
            if (s_capLevel.Count > 0 && s_capLevel.TryGetValue(id, out level)) return true;
            level = 0f;
            return false;
        }

        internal static int ParkedNow => s_parkedEntries;

        // Queues the group's zone for a reannounce, never sooner than one second after its own announce.
        internal static void GroupMembershipChanged(ZoneInstanceGroup group)
        {
            if (group == null || s_groupZone.Count == 0
                || !s_groupZone.TryGetValue(group, out var coord) || s_pending.ContainsKey(coord)) return;
            float announcedAt = s_zones.TryGetValue(coord, out var z) ? z.AnnouncedAt : 0f;
            s_pending[coord] = Mathf.Max(Time.unscaledTime, announcedAt + ReannounceSeconds);
        }

        internal static bool SetCap(ZDOID id, float level, Vector4 edges, Vector4 neighbours)
        {
            if (!TryOwner(id, out var key, out var owner)) return false;
            bool had = s_caps.TryGetValue(key, out var old);
            // When the snow layer draws tops, a new cap or a level crossing zero (0.4 to 0, say)
            // changes the variant, so CapVariantGen is bumped.
            if (VedrLink.SnowLayerDrawsTops && (!had || old.Item1 > 0f != level > 0f))
                owner.Item1.CapVariantGen++;
            // A change of level alone is stored without bumping CapJoinGen.
            if (had && old.Item2 == edges && old.Item3 == neighbours)
            { s_caps[key] = (level, edges, neighbours); return true; }                             // same join, no rebuild downstream
            s_caps[key] = (level, edges, neighbours);
            owner.Item1.CapJoinGen++;
            return true;
        }

        // Variant 0 deletes the override.
        internal static bool SetCapVariant(ZDOID id, int variant)
        {
            // The range -1 to 32 is checked before ownership. A variant of -1 is stored, but Park
            // and AddLeaver carry only positive variants.
            if (variant < -1 || variant > 32) return false;
            if (!TryOwner(id, out var key, out var owner)) return false;
            int was = s_capVariant.TryGetValue(key, out var w) ? w : 0;
            if (was == variant) return true;
            if (variant == 0) s_capVariant.Remove(key); else s_capVariant[key] = variant;
            owner.Item1.CapVariantGen++;
            return true;
        }

        // NaN or negative deletes the value.
        internal static bool SetCapLevel(ZDOID id, float encoded)
        {
            if (!TryOwner(id, out var key, out var owner)) return false;
            bool had = s_capLevel.TryGetValue(key, out var old);
            // Deleting a missing value returns true without a bump. Positive values are capped at
            // 3 (infinity becomes 3), and an unchanged value does not bump CapJoinGen.
            if (float.IsNaN(encoded) || encoded < 0f)
            {
                if (!had) return true;
                s_capLevel.Remove(key);
                owner.Item1.CapJoinGen++;
                return true;
            }
            var v = Mathf.Min(encoded, 3f);
            if (had && old == v) return true;
            s_capLevel[key] = v;
            owner.Item1.CapJoinGen++;
            return true;
        }

        /// <summary>
        /// Collects every piece in the zone with any cap data, keeping only positive variants, into
        /// a park stamped now. Entries from an earlier park of this zone survive unless this park
        /// has the same id. If this park is empty, the carried entries keep the old park's time.
        /// The zone's park is then stored and all parks are bounded.
        /// </summary>
        private static void Park(Vector2s coord, Zone zone)
        {
            Parked pk = null;
            foreach (var id in zone.Ids)
            {
                bool hasJ = s_caps.TryGetValue(id, out var j);
                int v = s_capVariant.TryGetValue(id, out int vv) ? (vv > 0 ? vv : 0) : 0;
                bool hasLv = s_capLevel.TryGetValue(id, out float lv);
                if (!hasJ && v == 0 && !hasLv) continue;
                pk ??= new Parked { At = Time.unscaledTime };
                pk.Items.Add((id, j, hasJ, v, lv, hasLv));
            }
            // Entries of an earlier park of this zone that this park does not replace are carried over.
            if (s_parked.TryGetValue(coord, out var old))
            {
                s_parkedEntries -= old.Items.Count;
                s_parked.Remove(coord);
                s_leaverSeen.Clear();
                if (pk != null) foreach (var li in pk.Items) s_leaverSeen.Add(li.id);
                foreach (var oi in old.Items) if (!s_leaverSeen.Contains(oi.id)) { (pk ??= new Parked { At = old.At }).Items.Add(oi); }
                s_leaverSeen.Clear();
            }
            if (pk == null) return;
            s_parked[coord] = pk;
            s_parkedEntries += pk.Items.Count;
            ParkBounds(coord);
        }

        /// <summary>
        /// Passed by ref so AddLeaver can create the park lazily and share it.
        /// </summary>
        private struct LeaverScan { public Vector2s coord; public Parked p; }

        // Parks again the carried values and unrestored entries whose piece this zone's announce did not take.
        private static void ParkLeavers(Vector2s coord)
        {
            // Carried values of pieces this announce no longer owns, and unrestored items not
            // owned here, are parked under this coordinate. s_leaverSeen makes each id appear
            // once, with carried values taking precedence over unrestored ones.
            LeaverScan scan;
            scan.coord = coord;
            scan.p = null;
            s_leaverSeen.Clear();
            foreach (var id in s_keepJoin.Keys) if (s_leaverSeen.Add(id)) AddLeaver(id, ref scan);
            foreach (var id in s_keepVariant.Keys) if (s_leaverSeen.Add(id)) AddLeaver(id, ref scan);
            foreach (var id in s_keepCapLevel.Keys) if (s_leaverSeen.Add(id)) AddLeaver(id, ref scan);
            float oldest = float.MaxValue;
            foreach (var item in s_unrestored)
            {
                if (!s_leaverSeen.Add(item.id)) continue;
                if (s_owner.TryGetValue(item.id, out var o) && o.Item2.Equals(scan.coord) && o.Item1 != null) continue;
                scan.p ??= new Parked { At = Time.unscaledTime };
                scan.p.Items.Add(item);
                oldest = Mathf.Min(oldest, s_unrestoredAt);
            }
            s_unrestored.Clear();
            s_leaverSeen.Clear();
            if (scan.p == null) return;
            // The park takes the earlier of now and the unrestored items' original park time, so
            // those items keep ageing from when they were first parked.
            if (oldest < scan.p.At) scan.p.At = oldest;
            // If a park for this coordinate already exists, these items are appended and their
            // time replaces the existing one.
            if (s_parked.TryGetValue(scan.coord, out var existing))
            {
                existing.Items.AddRange(scan.p.Items);
                existing.At = scan.p.At;
                s_parkedEntries += scan.p.Items.Count;
            }
            else
            {
                s_parked[scan.coord] = scan.p;
                s_parkedEntries += scan.p.Items.Count;
            }
            ParkBounds(scan.coord);
        }

        /// <summary>
        /// Skips pieces this zone owns and pieces with no join, no positive variant and no level.
        /// </summary>
        private static void AddLeaver(MeshBaker.PieceIdentity id, ref LeaverScan scan)
        {
            if (s_owner.TryGetValue(id, out var o) && o.Item2.Equals(scan.coord) && o.Item1 != null) return;
            bool hasJ = s_keepJoin.TryGetValue(id, out var j);
            int v = s_keepVariant.TryGetValue(id, out int vv) && vv > 0 ? vv : 0;
            bool hasLv = s_keepCapLevel.TryGetValue(id, out float lv);
            if (!hasJ && v == 0 && !hasLv) return;
            scan.p ??= new Parked { At = Time.unscaledTime };
            scan.p.Items.Add((id, j, hasJ, v, lv, hasLv));
        }

        // Drops parks older than ParkSeconds, then the oldest other parks while over ParkCap entries.
        private static void ParkBounds(Vector2s coord)
        {
            // Example: parks A (oldest) and B (this coordinate) hold 300,500 items in all. A is
            // dropped, and the loop stops when the total falls to the cap or only the park of this
            // coordinate would remain.
            float now = Time.unscaledTime;
            s_parkScratch.Clear();
            foreach (var kv in s_parked)
                if (now - kv.Value.At > ParkSeconds) s_parkScratch.Add(kv.Key);
            for (int i = 0; i < s_parkScratch.Count; i++)
            {
                s_parkedEntries -= s_parked[s_parkScratch[i]].Items.Count;
                s_parked.Remove(s_parkScratch[i]);
                ParkDropped++;
            }
            while (s_parkedEntries > ParkCap && s_parked.Count > 1)
            {
                Vector2s oldestKey = coord;
                float oldestAt = float.MaxValue;
                foreach (var kv in s_parked)
                {
                    if (kv.Value.At < oldestAt && !kv.Key.Equals(coord))
                    {
                        oldestAt = kv.Value.At;
                        oldestKey = kv.Key;
                    }
                }
                if (oldestKey.Equals(coord)) break;
                s_parkedEntries -= s_parked[oldestKey].Items.Count;
                s_parked.Remove(oldestKey);
                ParkDropped++;
            }
        }

        /// <summary>
        /// Takes this coordinate's park whole. Items whose piece is owned here fill only missing
        /// values; the others go to s_unrestored with the park's time. KeptPieces counts pieces
        /// where at least one value came back.
        /// </summary>
        private static void RestoreParked(Vector2s coord)
        {
            s_unrestored.Clear();
            if (!s_parked.TryGetValue(coord, out var pk)) return;
            s_parked.Remove(coord);
            s_parkedEntries -= pk.Items.Count;
            s_unrestoredAt = pk.At;
            int kept = 0;
            foreach (var item in pk.Items)
            {
                if (!s_owner.TryGetValue(item.id, out var o) || !o.Item2.Equals(coord) || o.Item1 == null)
                {
                    s_unrestored.Add(item);
                    continue;
                }
                bool restored = false;
                if (item.hasCap && !s_caps.ContainsKey(item.id)) { s_caps[item.id] = item.join; restored = true; }
                if (item.variant > 0 && !s_capVariant.ContainsKey(item.id)) { s_capVariant[item.id] = item.variant; restored = true; }
                if (item.hasLevel && !s_capLevel.ContainsKey(item.id)) { s_capLevel[item.id] = item.level; restored = true; }
                if (restored) kept++;
            }
            if (kept > 0)
            {
                KeptPieces += kept;
                KeptZones++;
            }
        }

        /// <summary>
        /// Resolves the ZDO through ZDOMan and builds the piece key from it. If there is no owner
        /// but the ZDO's position lies in an announced zone, it counts a key miss and keeps the
        /// first one as a log sample.
        /// </summary>
        private static bool TryOwner(ZDOID id, out MeshBaker.PieceIdentity key, out (ZoneInstanceGroup, Vector2s) owner)
        {
            key = default;
            owner = default;
            ZDO zdo = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            if (zdo == null) return false;
            key = MeshBaker.PieceIdentity.From(zdo);
            if (s_owner.TryGetValue(key, out owner) && owner.Item1 != null) return true;
            if (s_zones.ContainsKey(EbmZones.Of(zdo.GetPosition())))
            {
                s_keyMiss++;
                if (s_keyMissSample == null)
                {
                    var p = zdo.GetPosition();
                    s_keyMissSample = string.Format("prefab {0} at ({1:0.00}, {2:0.00}, {3:0.00}) key R {4}", zdo.GetPrefab(), p.x, p.y, p.z, key.R);
                }
            }
            return false;
        }

        /// <summary>
        /// Logs at most every 30 s, and skips when nothing was set, refused, held or dropped; the
        /// counters reset only after a log.
        /// </summary>
        private static void Summary()
        {
            float now = Time.unscaledTime;
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            if (s_set == 0 && s_unknown == 0 && w_held == 0 && w_dropped == 0) return;
            EasyBakeLog.Debug("[EbmApi] snow values last 30 s: " + s_set + " set, " + s_unknown + " for pieces EBM does not draw (answered false), "
                + "of those " + s_keyMiss + " in an announced zone with no matching piece key" + (s_keyMissSample != null ? " (first: " + s_keyMissSample + ")" : "") + "; "
                + s_snow.Count + " stored over " + s_zones.Count + " announced zone(s) (" + s_announced + " announced, " + s_unloaded + " unloaded so far); "
                + "waiting for answers: " + w_held + " plain draw(s), " + w_holdTimedOut + " zone(s) timed out to the area amount (owner quiet at 3 s " + w_holdQuiet + ", after a longer hold " + w_holdExtended + ", 60 s cap " + w_holdCapped + "), " + w_dropped + " value(s) dropped by InvalidateSnow");
            s_keyMiss = s_unknown = s_set = 0; s_keyMissSample = null;
            w_dropped = w_holdTimedOut = w_held = 0;
            w_holdCapped = w_holdExtended = w_holdQuiet = 0;
        }
    }
}
