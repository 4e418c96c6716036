using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using HarmonyLib;
using BelriNia.EasyBake.Indirect;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // The bake's driver. Walks the loaded zones around the reference position, keeps each zone's eligible
    // piece ZDOs, bakes a zone once its pieces have been still for SettleDelaySeconds (MeshBaker: instance
    // groups and merged batches), hides the real pieces the bake draws, skips the creation of the ones not
    // created yet (a stand-in takes their place), hands a piece back when it changes, and draws the groups.
    internal static class ZoneTracker
    {
        /// <summary>
        /// Per-zone state; a Zone lives from the walk that first finds its zone loaded until a walk
        /// no longer sees it (Teardown) or Reset.
        /// </summary>
        private sealed class Zone
        {
            /// <summary>
            /// Same value as this zone's key in _zones; Update compares it with s_walkFrom to
            /// resume a budget-cut walk.
            /// </summary>
            public Vector2s Coord;
            /// <summary>Every eligible piece ZDO of the zone now, with its identity.</summary>
            public readonly Dictionary<ZDO, MeshBaker.PieceIdentity> Pieces = new Dictionary<ZDO, MeshBaker.PieceIdentity>();
            /// <summary>Handed back: these draw themselves until the zone unloads.</summary>
            public readonly HashSet<MeshBaker.PieceIdentity> Pinned = new HashSet<MeshBaker.PieceIdentity>();
            /// <summary>
            /// Null until a bake lands; its Drawn map holds an identity's instance group, or null
            /// when a merged batch draws it.
            /// </summary>
            public MeshBaker.BakeResult Bake;
            /// <summary>
            /// Non-null while a bake is in flight; Update lands it once Done, and Scan meanwhile
            /// marks new pieces dirty instead of adding them to a group.
            /// </summary>
            public MeshBaker.Pending Pending;
            /// <summary>
            /// Dirty starts true so a new zone bakes once settled; CacheTried makes the disk cache
            /// be tried at most once per Zone object, and only after the zone first reaches
            /// MinPiecesPerZone.
            /// </summary>
            public bool Dirty = true, CacheTried;
            /// <summary>
            /// Time of the last change; a dirty zone bakes on the first walk with now - ChangedAt
            /// &gt;= settle, e.g. settle 3 s and a change at 10.0 means the bake can start from
            /// 13.0.
            /// </summary>
            public float ChangedAt;
            /// <summary>
            /// Skipped counts this zone's ZDOs in s_skipped; SkippedSaid is the count last
            /// announced, so StandInsChanged fires only when the two differ.
            /// </summary>
            public int Skipped, SkippedSaid;
        }

        /// <summary>
        /// Entries are created only by Walk and removed only by Walk (zone gone) or Reset.
        /// </summary>
        private static readonly Dictionary<Vector2s, Zone> _zones = new Dictionary<Vector2s, Zone>();
        /// <summary>Skipped piece ZDOs and the stand-in each has in its place.</summary>
        private static readonly Dictionary<ZDO, GameObject> s_skipped = new Dictionary<ZDO, GameObject>();
        /// <summary>Handed back: the stand-in holds until the real piece exists (support), 5 s at most.</summary>
        private static readonly Dictionary<ZDO, (GameObject standIn, float until)> s_holds = new Dictionary<ZDO, (GameObject, float)>();
        /// <summary>
        /// ZDOs whose create was just answered with nothing; an entry leaves when the pacer
        /// consumes it or when the piece or its ZDO goes away.
        /// </summary>
        private static readonly HashSet<ZDO> s_justSkipped = new HashSet<ZDO>();
        /// <summary>
        /// Prefab names from the comma-separated config, trimmed, filled on first use of Excluded.
        /// </summary>
        private static readonly HashSet<string> s_excluded = new HashSet<string>();
        /// <summary>
        /// Zones found loaded by the last walk; empty means nothing is loaded yet.
        /// </summary>
        private static readonly HashSet<Vector2s> s_seen = new HashSet<Vector2s>();
        /// <summary>
        /// Scratch buffers shared by Scan and reused on each call to save allocations; neither may
        /// be held across calls.
        /// </summary>
        private static readonly List<ZDO> s_scratch = new List<ZDO>();
        private static readonly HashSet<ZDO> s_scratchSet = new HashSet<ZDO>();
        /// <summary>
        /// With FindSectorObjects this returns the ZDOs of the one given zone and no neighbours.
        /// </summary>
        private static readonly SimulationDistance s_oneZone = new SimulationDistance(0, 0, true);
        /// <summary>
        /// Gone zones are gathered first, because _zones cannot be changed while its keys are
        /// enumerated.
        /// </summary>
        private static readonly List<Vector2s> s_gone = new List<Vector2s>();
        /// <summary>
        /// One slot per ShellPieces.Reason value, indexed by its int; MakeRealChurn reads and
        /// clears it.
        /// </summary>
        private static readonly int[] s_madeReal = new int[5];
        /// <summary>
        /// Null when the field lookup failed; SceneInstances then returns null.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_instances = InstancesRef();
        private static bool s_excludedLoaded;
        private static float s_nextWalk, s_nextCensus;
        /// <summary>The zone where the last bake walk stopped at BakePassBudgetMs: the next walk starts there.</summary>
        private static Vector2s s_walkFrom;
        /// <summary>
        /// s_ counters are session totals; w_ counters count the current report window and are
        /// zeroed by the summary that reads them.
        /// </summary>
        private static int s_bakedFresh, w_bakedFresh, s_fromCache, w_fromCache, w_skips, w_pacerSkips, w_holdsReleased, w_holdsCapped, w_areaEvents, w_areaGroups;
        /// <summary>
        /// The active DrawTest target; a null def means no test is running.
        /// </summary>
        private static (InstanceDefinition def, Matrix4x4 m, float until, string name) s_test;

        internal static int AllocsAvoidedNames;
        internal static long ModdedGateTicks;
        /// <summary>DrawInstances split: begin, settled walk, full zone walk, indirect EndFrame, rest (ticks).</summary>
        internal static readonly long[] DwSeg = new long[5];
        /// <summary>
        /// Frames in which the settled indirect path replaced the full zone walk.
        /// </summary>
        internal static int DwSettled;

        /// <summary>
        /// FieldRefAccess throws when the field is missing; the catch logs once and returns null,
        /// so the tracker keeps working with no census data.
        /// </summary>
        private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> InstancesRef()
        {
            try { return AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances"); }
            catch (Exception e) { EasyBakeLog.Warn("[Bake] ZNetScene.m_instances not found (" + e.Message + "): censuses see no objects"); return null; }
        }

        /// <summary>The scene's live objects by ZDO (the game's own map; do not change it).</summary>
        internal static Dictionary<ZDO, ZNetView> SceneInstances()
        {
            // Null when no scene exists or the accessor could not be built; callers must check.
            ZNetScene scene = ZNetScene.instance;
            return scene != null && s_instances != null ? s_instances(scene) : null;
        }

        /// <summary>
        /// Lazily fills the list on first call; a null name is never excluded.
        /// </summary>
        internal static bool Excluded(string prefabName)
        {
            if (!s_excludedLoaded) ReloadExcludedPrefabs();
            return prefabName != null && s_excluded.Contains(prefabName);
        }

        /// <summary>
        /// Rebuilds the set from scratch, e.g. "a , ,b" gives {"a","b"}: blank entries are dropped
        /// and names trimmed.
        /// </summary>
        internal static void ReloadExcludedPrefabs()
        {
            // Set first, so a missing or empty config still counts as loaded and Excluded does not
            // re-read it every call.
            s_excludedLoaded = true;
            s_excluded.Clear();
            // A null config entry or value reads as an empty list.
            string list = BelriNiaPlugin.BatchingExcludedPrefabs != null ? BelriNiaPlugin.BatchingExcludedPrefabs.Value : "";
            foreach (string n in (list ?? "").Split(',')) if (n.Trim().Length > 0) s_excluded.Add(n.Trim());
        }

        // ---- skipping ------------------------------------------------------------------------

        internal static bool SkipCreationActive()
        {
            // Off while batching is inactive, while the plugin is disabling, or when skipping is
            // switched off.
            if (!BelriNiaPlugin.BatchingActive() || BelriNiaPlugin.Disabling || !BelriNiaPlugin.SkipBakedPieceObjects.Value) return false;
            // A joined client always may; a host or single-player world only with SkipOnHost.
            return ZNet.instance == null || !ZNet.instance.IsServer() || BelriNiaPlugin.SkipOnHost.Value;
        }

        internal static bool IsSkipped(ZDO zdo) => zdo != null && s_skipped.ContainsKey(zdo);

        internal static int SkippedTotal(out int zones)
        {
            zones = 0;
            foreach (Zone z in _zones.Values) if (z.Skipped > 0) zones++;
            return s_skipped.Count;
        }

        /// <summary>The CreateObject prefix: true when the bake draws this piece and it need not exist;
        /// the ZDO is then marked created and a stand-in collider takes its place.</summary>
        internal static bool TrySkipCreation(ZDO zdo)
        {
            // Only ZDOs already tracked as pieces of a tracked zone can be skipped; anything else
            // is created normally.
            if (zdo == null || !SkipCreationActive() || !TryPiece(zdo, out Zone zone, out MeshBaker.PieceIdentity id)) return false;
            // The piece must be drawn by a landed bake and not handed back; pieces in a zone whose
            // first bake is still pending are created.
            if (zone.Bake == null || zone.Pinned.Contains(id) || !zone.Bake.Drawn.ContainsKey(id)) return false;
            SkipEligibility.PrefabInfo info = SkipEligibility.Get(zdo.GetPrefab());
            if (!info.SkipOk) return false;
            // Prefabs that ShellPieces keeps real are counted as declined and created normally.
            if (ShellPieces.KeepsReal(info)) { ShellPieces.NoteDeclinedSkip(); return false; }
            if (s_holds.TryGetValue(zdo, out var hold)) { s_holds.Remove(zdo); UnityEngine.Object.Destroy(hold.standIn); }
            s_skipped[zdo] = EbmStandIn.Make(zdo, SafePrefab.Get(zdo.GetPrefab()));
            zone.Skipped++;
            // Marking the ZDO created is what stops the next create pass retrying it; HandBackZdo
            // clears it again to get a real piece.
            zdo.Created = true;
            // Lets the create pacer tell this deliberate null result from a failed create.
            s_justSkipped.Add(zdo);
            w_skips++;
            return true;
        }

        /// <summary>The create pacer saw a create return nothing for a ZDO this tracker skipped.</summary>
        internal static void ConsumeJustSkipped(ZDO zdo)
        {
            // Removes the entry, so each skip is counted through the pacer at most once.
            if (s_justSkipped.Remove(zdo)) w_pacerSkips++;
        }

        // ---- hand-backs ----------------------------------------------------------------------

        /// <summary>A real piece changed (highlight, damage, burning): it draws itself from now on.</summary>
        internal static void HandBackPiece(WearNTear wnt, ShellPieces.Reason reason)
        {
            // Works from the real piece's ZDO; pieces without a view or ZDO, untracked, already
            // pinned or not drawn are left alone.
            ZNetView view = wnt != null ? wnt.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || !TryPiece(zdo, out Zone zone, out MeshBaker.PieceIdentity id) || zone.Pinned.Contains(id)) return;
            if (zone.Bake == null || !zone.Bake.Drawn.ContainsKey(id)) return;
            // Look or damage changes rebake as a merged-look change, others as a changed instance;
            // either way the piece is pinned for good.
            Pin(zone, id, reason == ShellPieces.Reason.LookOrDamage ? EbmChurn.Rebake.MergedLook : EbmChurn.Rebake.ChangedInstance);
            // The bake no longer draws it, so its own suppressed renderers must show again.
            EasyBakeSuppressedVisuals.Restore(wnt.gameObject);
            NoteMadeReal(reason, 1);
        }

        /// <summary>
        /// Keeps the tracker's per-reason tally and ShellPieces' count in step.
        /// </summary>
        private static void NoteMadeReal(ShellPieces.Reason reason, int n)
        {
            s_madeReal[(int)reason] += n;
            ShellPieces.NoteHandBack(reason, n);
        }

        /// <summary>Take a piece out of the bake for good: out of its group at once, or the zone rebakes
        /// without it when it was merged.</summary>
        private static void Pin(Zone zone, MeshBaker.PieceIdentity id, EbmChurn.Rebake why)
        {
            // Pinned first: Collect leaves pinned pieces out of any rebake and TrySkipCreation
            // refuses them.
            zone.Pinned.Add(id);
            UnDraw(zone, id, why);
        }

        private static void UnDraw(Zone zone, MeshBaker.PieceIdentity id, EbmChurn.Rebake why)
        {
            // A group-drawn piece leaves its group at once; a null group means a merged batch,
            // which cannot drop one piece, so the zone is marked dirty and rebakes once settled.
            if (zone.Bake == null || !zone.Bake.Drawn.TryGetValue(id, out ZoneInstanceGroup g)) return;
            zone.Bake.Drawn.Remove(id);
            if (g != null) { g.TryRemove(id); return; }
            zone.Dirty = true;
            zone.ChangedAt = Time.unscaledTime;
            EbmChurn.NoteRebake(why);
        }

        /// <summary>A skipped piece becomes real again: the game creates it on its next pass, and its
        /// stand-in stays until then.</summary>
        private static void HandBackZdo(ZDO zdo, ShellPieces.Reason reason, bool pin)
        {
            // Only skipped ZDOs are handed back; a second call for the same ZDO does nothing.
            if (!s_skipped.TryGetValue(zdo, out GameObject standIn)) return;
            s_skipped.Remove(zdo);
            // Cleared so the scene's next create pass builds the real piece.
            zdo.Created = false;
            BelriNia.Patches.ZdoEventDirty.Mark();
            s_holds[zdo] = (standIn, Time.unscaledTime + 5f);
            if (TryPiece(zdo, out Zone zone, out MeshBaker.PieceIdentity id))
            {
                // Only when the ZDO is still a tracked piece; otherwise no zone count holds it.
                zone.Skipped--;
                // Hits pin the piece so it leaves the bake; key-driven and landing hand-backs pass
                // false and stay in the bake.
                if (pin) Pin(zone, id, EbmChurn.Rebake.ChangedInstance);
            }
            NoteMadeReal(reason, 1);
        }

        /// <summary>A hit reached a skipped piece: it becomes real (DamageReplay replays the hit into it).</summary>
        internal static void HandBackSkipped(ZDO zdo) => HandBackZdo(zdo, ShellPieces.Reason.LookOrDamage, true);

        /// <summary>
        /// Iterates a copy because HandBackZdo removes each key from s_skipped.
        /// </summary>
        internal static void HandBackAllSkipped()
        {
            foreach (ZDO zdo in s_skipped.Keys.ToList()) HandBackZdo(zdo, ShellPieces.Reason.StandInsHandedBackOnKey, false);
        }

        internal static bool HandBacksLandedAndHoldsExpired()
        {
            FlushHolds(Time.unscaledTime);
            return s_skipped.Count == 0 && s_holds.Count == 0;
        }

        /// <summary>
        /// Each call re-hands back anything skipped since the last one, then releases due holds.
        /// </summary>
        internal static void TickDisabling(float now)
        {
            if (s_skipped.Count > 0) HandBackAllSkipped();
            FlushHolds(now);
        }

        /// <summary>
        /// A hold ends when its real piece is found in the scene, when no scene exists, or at its 5
        /// s limit; limit releases are counted as capped.
        /// </summary>
        private static void FlushHolds(float now)
        {
            if (s_holds.Count == 0) return;
            ZNetScene scene = ZNetScene.instance;
            // Iterates a copy because entries are removed inside the loop.
            foreach (var kv in s_holds.ToList())
            {
                bool landed = scene == null || scene.FindInstance(kv.Key) != null;
                if (!landed && now < kv.Value.until) continue;
                if (!landed) w_holdsCapped++;
                w_holdsReleased++;
                EbmChurn.NoteHoldReleased();
                s_holds.Remove(kv.Key);
                if (kv.Value.standIn != null) UnityEngine.Object.Destroy(kv.Value.standIn);
            }
        }

        // ---- events from the patches ------------------------------------------------------------

        internal static void OnInstanceCreated(GameObject go)
        {
            // A real piece created while the bake draws it (created before skipping applied, or
            // kept real) has its visuals hidden so it is not drawn twice.
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null || !TryPiece(zdo, out Zone zone, out MeshBaker.PieceIdentity id)) return;
            if (zone.Bake != null && !zone.Pinned.Contains(id) && zone.Bake.Drawn.ContainsKey(id))
                EasyBakeSuppressedVisuals.Suppress(go);
        }

        internal static void OnPieceDestroyed(WearNTear wnt)
        {
            // The real piece leaves; its ZDO (and the bake's copy of it) stays until OnZdoDestroyed.
            ZNetView view = wnt != null ? wnt.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null) s_justSkipped.Remove(zdo);
        }

        /// <summary>
        /// A tracked piece is fully removed; for anything else only skip, hold and just-skipped
        /// bookkeeping is dropped.
        /// </summary>
        internal static void OnZdoDestroyed(ZDO zdo)
        {
            if (zdo == null) return;
            if (TryPiece(zdo, out Zone zone, out _)) RemovePiece(zone, zdo);
            else DropSkip(zdo, null);
        }

        /// <summary>The piece left the zone (removed, or its ZDO is gone): its stand-in goes, and the bake
        /// stops drawing it.</summary>
        private static void RemovePiece(Zone zone, ZDO zdo)
        {
            // DropSkip gets the zone so it can lower the zone's Skipped count.
            DropSkip(zdo, zone);
            if (!zone.Pieces.TryGetValue(zdo, out MeshBaker.PieceIdentity id)) return;
            zone.Pieces.Remove(zdo);
            // Pinned is cleared too, so the identity holds no hand-back after the piece is gone.
            zone.Pinned.Remove(id);
            UnDraw(zone, id, EbmChurn.Rebake.MergedRemoved);
            MeshBaker.Forget(new[] { id }, true);
        }

        private static void DropSkip(ZDO zdo, Zone zone)
        {
            if (s_skipped.TryGetValue(zdo, out GameObject standIn))
            {
                s_skipped.Remove(zdo);
                if (standIn != null) UnityEngine.Object.Destroy(standIn);
                NoteMadeReal(ShellPieces.Reason.Removed, 1);
                if (zone != null) zone.Skipped--;
            }
            if (s_holds.TryGetValue(zdo, out var hold)) { s_holds.Remove(zdo); UnityEngine.Object.Destroy(hold.standIn); }
            s_justSkipped.Remove(zdo);
        }

        /// <summary>SetHealthVisual with effects: the piece's look changed (damage, repair), so it draws itself.</summary>
        internal static void OnLookMayHaveChanged(WearNTear wnt)
        {
            HandBackPiece(wnt, ShellPieces.Reason.LookOrDamage);
        }

        /// <summary>
        /// The zone is found from the ZDO's current position, so a piece is found only in the zone
        /// its position now falls in.
        /// </summary>
        private static bool TryPiece(ZDO zdo, out Zone zone, out MeshBaker.PieceIdentity id)
        {
            id = default;
            return _zones.TryGetValue(EbmZones.Of(zdo.GetPosition()), out zone) && zone.Pieces.TryGetValue(zdo, out id);
        }

        // ---- the per-frame walk ---------------------------------------------------------------

        internal static void Update()
        {
            ZNet znet = ZNet.instance;
            // Nothing runs until the network, zone system, ZDO manager and scene all exist.
            if (znet == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            float now = Time.unscaledTime;
            BakeFrameSplit.BeginFrame();
            long t0 = Stopwatch.GetTimestamp();
            // The zone walk runs at most every 0.5 s; the bake pass below runs every frame.
            if (now >= s_nextWalk)
            {
                s_nextWalk = now + 0.5f;
                BakeFrameSplit.Enter(BakeFrameSplit.Step.ZoneWalk);
                Walk(znet, now);
                // No zone loaded yet (the world is loading): look again next frame, so the first zones are
                // tracked (and their saved bakes landed) before their pieces are created.
                if (s_seen.Count == 0) s_nextWalk = now;
            }
            long t1 = Stopwatch.GetTimestamp();
            InstancedDraw.NotePhase(0, t1 - t0);

            // At most one new bake starts a frame; finished merges land as they come. Past BakePassBudgetMs (times
            // the performance profile's budget) the remaining zones wait for the next frame, whose walk goes on from
            // the zone where this one stopped; each walk takes at least one zone, so every zone gets its turn.
            bool started = false;
            // A budget of 0 or less turns the per-frame limit off.
            float settle = BelriNiaPlugin.BatchingSettleDelaySeconds.Value;
            int minPieces = BelriNiaPlugin.BatchingMinPiecesPerZone.Value;
            float budgetMs = BelriNiaPlugin.BakePassBudgetMs.Value * PerformanceProfile.Budget;
            List<Zone> walk = _zones.Values.ToList();
            // FindIndex gives -1 when s_walkFrom is no longer tracked, which Math.Max turns into
            // 0.
            int first = Math.Max(0, walk.FindIndex(z => z.Coord == s_walkFrom));
            for (int i = 0; i < walk.Count; i++)
            {
                // Rotates the order, e.g. with 5 zones and first 3 the pass visits 3, 4, 0, 1, 2.
                Zone zone = walk[(first + i) % walk.Count];
                // The budget is converted to ticks, e.g. 2 ms at a 10,000,000 Hz stopwatch is
                // 20,000; the i > 0 test guarantees at least one zone per frame.
                if (i > 0 && budgetMs > 0f && Stopwatch.GetTimestamp() - t1 > budgetMs * Stopwatch.Frequency / 1000.0) { s_walkFrom = zone.Coord; BakeFrameSplit.NotePassStop(budgetMs, zone.Coord); break; }
                if (zone.Pending != null)
                {
                    // A zone with a bake in flight does nothing else until that bake is done and
                    // has landed.
                    if (!zone.Pending.Done) continue;
                    BakeFrameSplit.Enter(BakeFrameSplit.Step.AfterBake, zone.Coord);
                    Land(zone);
                    continue;
                }
                // The cache is tried once and only once the zone has enough pieces; a hit skips
                // baking this frame.
                if (zone.Bake == null && !zone.CacheTried && zone.Pieces.Count >= minPieces)
                {
                    zone.CacheTried = true;
                    BakeFrameSplit.Enter(BakeFrameSplit.Step.CacheCheck, zone.Coord);
                    if (LandFromCache(zone)) continue;
                }
                // Only the first settled dirty zone starts a bake this frame; the others wait for
                // a later frame.
                if (started || !zone.Dirty || now - zone.ChangedAt < settle) continue;
                // Cleared before collecting, so changes seen by Scan while the bake runs mark the
                // zone dirty again.
                zone.Dirty = false;
                BakeFrameSplit.Enter(BakeFrameSplit.Step.Bake, zone.Coord);
                List<MeshBaker.Piece> pieces = Collect(zone);
                if (pieces.Count < minPieces)
                {
                    // A zone that falls below MinPiecesPerZone loses its bake and its saved file;
                    // an unbaked one just waits.
                    if (zone.Bake == null) continue;
                    Unbake(zone);
                    MeshCacheStore.Drop(zone.Coord);
                    continue;
                }
                zone.Pending = MeshBaker.Start(zone.Coord, pieces);
                started = true;
            }
            long t2 = Stopwatch.GetTimestamp();
            InstancedDraw.NotePhase(1, t2 - t1);

            BakeFrameSplit.Enter(BakeFrameSplit.Step.Tail);
            FlushHolds(now);
            foreach (Zone zone in _zones.Values)
            {
                if (zone.Skipped == zone.SkippedSaid) continue;
                zone.SkippedSaid = zone.Skipped;
                EbmApi.RaiseStandInsChanged(new Vector2i(zone.Coord.x, zone.Coord.y), zone.Skipped);
            }
            BakeFrameSplit.Enter(BakeFrameSplit.Step.Announce);
            EbmSnowStore.PumpHolds(now);
            // Zones the snow store reports due are re-announced, but only while still tracked and
            // baked.
            foreach (Vector2s coord in EbmSnowStore.TakeDue(now).ToList())
                if (_zones.TryGetValue(coord, out Zone z) && z.Bake != null) Announce(z, EbmChurn.Announce.Invalidate);
            InstancedDraw.NotePhase(2, Stopwatch.GetTimestamp() - t2);
            EbmChurn.Tick(now);
            BakeFrameSplit.EndFrame();
        }

        private static void Walk(ZNet znet, float now)
        {
            Vector2s center = EbmZones.Of(znet.GetReferencePosition());
            // The square reaches at least one zone out, so with r = 2 it checks the 25 zones of a
            // 5 by 5 square.
            int r = Math.Max(1, znet.GetSyncedSimulationDistance().TotalSimulationDistance);
            ZoneSystem zs = ZoneSystem.instance;
            s_seen.Clear();
            for (int y = -r; y <= r; y++)
                for (int x = -r; x <= r; x++)
                {
                    var coord = new Vector2s(center.x + x, center.y + y);
                    // Unloaded zones are not tracked; a tracked zone missing from this walk is
                    // torn down below.
                    if (!zs.IsZoneLoaded(coord)) continue;
                    s_seen.Add(coord);
                    if (!_zones.TryGetValue(coord, out Zone zone))
                        _zones[coord] = zone = new Zone { Coord = coord, ChangedAt = now };
                    Scan(zone, now);
                }
            s_gone.Clear();
            foreach (Vector2s coord in _zones.Keys) if (!s_seen.Contains(coord)) s_gone.Add(coord);
            foreach (Vector2s coord in s_gone) { Teardown(_zones[coord]); _zones.Remove(coord); }
        }

        /// <summary>The zone's eligible pieces now; a new piece joins its group at once when the bake has
        /// one for its look, else the zone rebakes once settled.</summary>
        private static void Scan(Zone zone, float now)
        {
            // Finds the zone's ZDOs now and counts the bakeable ones to detect removals without a
            // second scan.
            s_scratch.Clear();
            ZDOMan.instance.FindSectorObjects(zone.Coord, s_oneZone, s_scratch);
            int found = 0;
            foreach (ZDO zdo in s_scratch)
            {
                // Non-bakeable prefabs are neither counted nor tracked.
                if (!SkipEligibility.Get(zdo.GetPrefab()).Bakeable) continue;
                found++;
                if (zone.Pieces.ContainsKey(zdo)) continue;
                var id = MeshBaker.PieceIdentity.From(zdo);
                zone.Pieces[zdo] = id;
                // A new piece joins an existing group only when the zone has a landed bake with no
                // bake pending and a group with the same prefab hash and look exists.
                ZoneInstanceGroup g = null;
                if (zone.Bake != null && zone.Pending == null)
                {
                    WearLook look = WearLooks.Of(zdo, SafePrefab.Get(id.PrefabHash));
                    g = zone.Bake.InstanceGroups.Find(x => x.PrefabHash == id.PrefabHash && x.Look == look);
                }
                if (g != null) { g.AddLate(Matrix(zdo), id); zone.Bake.Drawn[id] = g; continue; }
                // Without a fitting group the piece waits for a rebake once the zone settles.
                if (zone.Bake != null) EbmChurn.NoteRebake(EbmChurn.Rebake.NewPiece);
                zone.Dirty = true;
                zone.ChangedAt = now;
            }
            // Every counted ZDO is now in Pieces, so equal counts mean nothing left; otherwise
            // stale entries are removed below.
            if (found == zone.Pieces.Count) return;
            s_scratchSet.Clear();
            s_scratchSet.UnionWith(s_scratch);
            foreach (ZDO zdo in zone.Pieces.Keys.ToList())
                if (!s_scratchSet.Contains(zdo) || !SkipEligibility.Get(zdo.GetPrefab()).Bakeable) RemovePiece(zone, zdo);
            if (zone.Pieces.Count == 0) MeshCacheStore.ZoneEmpty(zone.Coord);
        }

        /// <summary>
        /// ZDOs without a stored scale use scale one.
        /// </summary>
        private static Matrix4x4 Matrix(ZDO zdo) => Matrix4x4.TRS(zdo.GetPosition(), zdo.GetRotation(), zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one));

        private static List<MeshBaker.Piece> Collect(Zone zone)
        {
            var list = new List<MeshBaker.Piece>(zone.Pieces.Count);
            foreach (var kv in zone.Pieces)
            {
                // Pinned pieces stay out of every bake; they draw themselves until the zone
                // unloads or Rebake clears the pins.
                if (zone.Pinned.Contains(kv.Value)) continue;
                SkipEligibility.PrefabInfo info = SkipEligibility.Get(kv.Value.PrefabHash);
                list.Add(new MeshBaker.Piece
                {
                    Zdo = kv.Key, Id = kv.Value, M = Matrix(kv.Key), Damageable = !info.Invulnerable,
                    Look = WearLooks.Of(kv.Key, SafePrefab.Get(kv.Value.PrefabHash)),
                });
            }
            return list;
        }

        /// <summary>A finished bake replaces the zone's old one: real pieces it draws hide, skipped pieces it
        /// no longer draws come back, and the snow store and API listeners hear of it.</summary>
        private static void Land(Zone zone)
        {
            // The old bake is kept until Landed has handed back skipped pieces it alone drew, then
            // released.
            MeshBaker.BakeResult old = zone.Bake;
            MeshBaker.Pending pending = zone.Pending;
            zone.Bake = MeshBaker.Finish(pending);
            zone.Pending = null;
            s_bakedFresh++;
            w_bakedFresh++;
            BakeFrameSplit.Enter(BakeFrameSplit.Step.SaveSerialise, zone.Coord);
            // The save is built from the pending job, so every freshly landed bake is queued for
            // the disk cache.
            MeshCacheStore.QueueSave(zone.Coord, MeshBaker.ToCache(pending));
            BakeFrameSplit.Enter(BakeFrameSplit.Step.AfterBake, zone.Coord);
            Landed(zone, old, false);
        }

        /// <summary>A zone seen for the first time takes its saved bake at once when the disk cache holds one
        /// made from exactly its pieces; else it bakes once settled (a stale saved bake is dropped).</summary>
        private static bool LandFromCache(Zone zone)
        {
            // why is filled by TryLoad or FromCache and explains a miss.
            string why;
            if (MeshCacheStore.TryLoad(zone.Coord, out MeshCacheStore.Zone saved, out why))
            {
                zone.Bake = MeshBaker.FromCache(zone.Coord, Collect(zone), saved, out why);
                // A saved bake that no longer matches the zone's pieces is deleted so it is not
                // tried again.
                if (zone.Bake == null) MeshCacheStore.Drop(zone.Coord);
            }
            if (zone.Bake == null)
            {
                // The ordinary misses "cache off" and "no file" are not logged.
                if (why != "cache off" && why != "no file" && BelriNiaPlugin.VerboseZoneLogging.Value)
                    EasyBakeLog.Info($"[Cache] zone {zone.Coord}: saved bake not used ({why}); it bakes anew");
                return false;
            }
            // A cache hit counts as baked, so the zone does not rebake until something changes.
            zone.Dirty = false;
            s_fromCache++;
            w_fromCache++;
            Landed(zone, null, true);
            return true;
        }

        /// <summary>
        /// Order matters: skipped pieces the new bake no longer draws are handed back before the
        /// old bake is released, then live real pieces are hidden or shown to match the new Drawn
        /// map.
        /// </summary>
        private static void Landed(Zone zone, MeshBaker.BakeResult old, bool fromCache)
        {
            EbmIndirect.RequestFullWalk();
            foreach (var kv in zone.Pieces)
                if (s_skipped.ContainsKey(kv.Key) && !zone.Bake.Drawn.ContainsKey(kv.Value)) HandBackZdo(kv.Key, ShellPieces.Reason.LookOrDamage, false);
            MeshBaker.Release(old);
            ZNetScene scene = ZNetScene.instance;
            foreach (var kv in zone.Pieces)
            {
                // Pieces with no live instance (skipped or not created) have no visuals to change.
                ZNetView view = scene.FindInstance(kv.Key);
                if (view == null) continue;
                if (zone.Bake.Drawn.ContainsKey(kv.Value)) EasyBakeSuppressedVisuals.Suppress(view.gameObject);
                else EasyBakeSuppressedVisuals.Restore(view.gameObject);
            }
            // The far tier is set right away instead of waiting for the next FarTick.
            UpdateFar(zone);
            Announce(zone, EbmChurn.Announce.Baked);
            BakeSummary.Note(zone.Coord, zone.Bake, fromCache);
            if (BelriNiaPlugin.VerboseZoneLogging.Value)
                EasyBakeLog.Info($"[Bake] zone {zone.Coord}: {zone.Bake.Pieces} piece(s), {zone.Bake.InstanceGroups.Count} group(s), {zone.Bake.Batches.Count} batch(es), {zone.Bake.Ms:0.0} ms{(fromCache ? ", from the disk cache" : "")}");
        }

        private static void Announce(Zone zone, EbmChurn.Announce why)
        {
            // Inverts the zone's map so the snow store can find each drawn identity's current ZDO.
            var live = new Dictionary<MeshBaker.PieceIdentity, ZDO>(zone.Pieces.Count);
            foreach (var kv in zone.Pieces) live[kv.Value] = kv.Key;
            ZDOID[] ids = EbmSnowStore.Announce(zone.Coord, zone.Bake, live);
            EbmChurn.NoteAnnounce(why);
            EbmApi.RaiseZoneBaked(zone.Coord, ids);
        }

        /// <summary>The zone keeps no bake: everything it hid or skipped is real again.</summary>
        private static void Unbake(Zone zone)
        {
            foreach (ZDO zdo in zone.Pieces.Keys.ToList()) if (s_skipped.ContainsKey(zdo)) HandBackZdo(zdo, ShellPieces.Reason.StandInsHandedBackOnKey, false);
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
                foreach (ZDO zdo in zone.Pieces.Keys)
                {
                    ZNetView view = scene.FindInstance(zdo);
                    if (view != null) EasyBakeSuppressedVisuals.Restore(view.gameObject);
                }
            // Released only after every live piece's visuals are restored, so nothing is left
            // hidden without a bake.
            MeshBaker.Release(zone.Bake);
            zone.Bake = null;
            EbmIndirect.RequestFullWalk();
            EbmSnowStore.Unload(zone.Coord);
        }

        /// <summary>The zone left the loaded area: its skipped ZDOs may be created again when it returns.</summary>
        private static void Teardown(Zone zone)
        {
            // Read before Unbake clears it.
            bool baked = zone.Bake != null;
            foreach (ZDO zdo in zone.Pieces.Keys)
            {
                if (s_skipped.TryGetValue(zdo, out GameObject standIn))
                {
                    s_skipped.Remove(zdo);
                    zdo.Created = false;
                    if (standIn != null) UnityEngine.Object.Destroy(standIn);
                }
                if (s_holds.TryGetValue(zdo, out var hold)) { s_holds.Remove(zdo); UnityEngine.Object.Destroy(hold.standIn); }
            }
            if (zone.Skipped > 0) EbmApi.RaiseStandInsChanged(new Vector2i(zone.Coord.x, zone.Coord.y), 0);
            if (baked) Unbake(zone);
            if (baked) EbmChurn.NoteEmptyTeardown(false);
            MeshBaker.Forget(zone.Pieces.Values, false);
            EbmApi.RaiseZoneUnloaded(zone.Coord);
        }

        /// <summary>
        /// Tears every zone down, then clears what Teardown leaves: holds of ZDOs no longer in a
        /// zone, remaining skip entries and the walk timer, so the next Update walks at once.
        /// </summary>
        internal static void Reset()
        {
            foreach (Zone zone in _zones.Values.ToList()) Teardown(zone);
            _zones.Clear();
            foreach (var kv in s_holds) if (kv.Value.standIn != null) UnityEngine.Object.Destroy(kv.Value.standIn);
            s_holds.Clear();
            s_skipped.Clear();
            s_justSkipped.Clear();
            s_nextWalk = 0f;
            MeshBaker.Reset();
            ZdoCombine.Reset();
            InstanceDefinitionCache.Clear();
        }

        internal static string Rebake(bool all)
        {
            // The reference zone, or zone (0, 0) with no network instance.
            Vector2s here = ZNet.instance != null ? EbmZones.Of(ZNet.instance.GetReferencePosition()) : new Vector2s(0, 0);
            int n = 0;
            foreach (Zone zone in _zones.Values)
            {
                if (!all && zone.Coord != here) continue;
                // Clearing pins lets handed-back pieces join the new bake; the saved file goes so
                // the cache cannot bring the old bake back.
                zone.Pinned.Clear();
                MeshCacheStore.Drop(zone.Coord);
                zone.Dirty = true;
                zone.ChangedAt = Time.unscaledTime;
                n++;
            }
            InstanceDefinitionCache.ForgetRejections();
            return "[Rebake] " + n + " zone(s) bake again once settled" + (all ? "" : " (your zone)");
        }

        // ---- far tier and drawing --------------------------------------------------------------

        /// <summary>Each baked zone shows its far batches beyond FarTierDistanceMeters from the camera.</summary>
        internal static void FarTick()
        {
            // Only baked zones have a far tier to switch.
            foreach (Zone zone in _zones.Values) if (zone.Bake != null) UpdateFar(zone);
        }

        private static void UpdateFar(Zone zone)
        {
            Camera cam = Camera.main;
            bool far = false;
            if (cam != null && BelriNiaPlugin.BatchingFarTierEnabled.Value)
            {
                // Compares horizontal distance squared, e.g. with d = 100 a zone centre 80 m and
                // 60 m away gives 6400 + 3600 = 10000, not above 10000, so it stays near.
                Vector3 c = EbmZones.Pos(zone.Coord), p = cam.transform.position;
                float d = BelriNiaPlugin.BatchingFarTierDistance.Value;
                far = (c.x - p.x) * (c.x - p.x) + (c.z - p.z) * (c.z - p.z) > d * d;
            }
            // ShowFar is called only when the state actually changes.
            if (far != zone.Bake.ShowingFarTier) zone.Bake.ShowFar(far);
        }

        internal static void DrawInstances()
        {
            InstancedDraw.Hook();
            long t0 = Stopwatch.GetTimestamp();
            // The last full walk's refusals: those groups draw on the instanced path, which only the full walk visits.
            bool refused = EbmIndirect.RefusedGroups > 0;
            bool indirect = EbmIndirect.BeginFrame();
            long t1 = Stopwatch.GetTimestamp();
            DwSeg[0] += t1 - t0;
            // The settled path is used only when indirect drawing is on, no group was refused and
            // BeginSettledFrame agrees; otherwise every baked zone is walked.
            if (indirect && !refused && EbmIndirect.BeginSettledFrame())
            {
                EbmIndirect.WalkWork();
                DwSettled++;
                DwSeg[1] += Stopwatch.GetTimestamp() - t1;
            }
            else
            {
                foreach (Zone zone in _zones.Values)
                {
                    if (zone.Bake == null) continue;
                    foreach (ZoneInstanceGroup g in zone.Bake.InstanceGroups)
                    {
                        // Groups taken by the indirect path skip the instanced draw and its caps.
                        if (indirect && EbmIndirect.Take(g)) continue;
                        g.Draw(zone.Bake.ShowingFarTier);
                        PieceCaps.Draw(g);
                    }
                }
                if (indirect) EbmIndirect.NoteFullWalkEnd();
                DwSeg[2] += Stopwatch.GetTimestamp() - t1;
            }
            // DwSeg indexes follow its summary: 0 begin, 1 settled walk, 2 full walk, 3 EndFrame,
            // 4 the rest; all accumulate until read elsewhere.
            long t2 = Stopwatch.GetTimestamp();
            EbmIndirect.EndFrame();
            long t3 = Stopwatch.GetTimestamp();
            DwSeg[3] += t3 - t2;
            DrawTestTick();
            InstancedDraw.Say();
            DwSeg[4] += Stopwatch.GetTimestamp() - t3;
            InstancedDraw.NotePhase(3, Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// The third argument is true while the zone is dirty or has a bake in flight, meaning its
        /// bake may soon be replaced.
        /// </summary>
        internal static void ForEachBakedZone(Action<Vector2s, MeshBaker.BakeResult, bool> visit)
        {
            foreach (Zone zone in _zones.Values)
                if (zone.Bake != null) visit(zone.Coord, zone.Bake, zone.Dirty || zone.Pending != null);
        }

        // ---- snow ---------------------------------------------------------------------------------

        internal static void MarkAllSnowDirty()
        {
            // Counts the groups marked and reports that count to the churn statistics.
            int n = 0;
            foreach (Zone zone in _zones.Values)
                if (zone.Bake != null) foreach (ZoneInstanceGroup g in zone.Bake.InstanceGroups) { g.MarkSnowDirty(); n++; }
            EbmChurn.NoteMarkAll(n);
        }

        /// <summary>A snow source says an area of a zone changed: the zone's groups that reach into it re-read.</summary>
        internal static void MarkSnowDirtyArea(Vector2s zone, Rect area, bool wholeZone)
        {
            // Untracked or unbaked zones are ignored.
            if (!_zones.TryGetValue(zone, out Zone z) || z.Bake == null) return;
            int n = 0;
            foreach (ZoneInstanceGroup g in z.Bake.InstanceGroups)
            {
                Bounds b = g.WorldBounds;
                // A group is skipped when its x/z bounds miss the area; area.y holds z, e.g. an
                // area over x 10 to 20 skips a group spanning x 25 to 30.
                if (!wholeZone && (b.max.x < area.x || b.min.x > area.x + area.width || b.max.z < area.y || b.min.z > area.y + area.height)) continue;
                g.MarkSnowDirty();
                n++;
            }
            w_areaEvents++;
            w_areaGroups += n;
            EbmChurn.NoteArea(n);
        }

        internal static string SnowAreaSummary()
        {
            // Reading the summary zeroes both window counters.
            string s = $"snow area events {w_areaEvents} ({w_areaGroups} group(s) marked)";
            w_areaEvents = w_areaGroups = 0;
            return s;
        }

        // ---- statistics -------------------------------------------------------------------------

        internal static void ChurnPieceCounts(out int eligible, out int skipped, out int groups, out int zones)
        {
            eligible = groups = zones = 0;
            foreach (Zone zone in _zones.Values)
            {
                // Eligible here means tracked pieces that still have a real or pending object, so
                // skipped ones are subtracted.
                eligible += zone.Pieces.Count - zone.Skipped;
                if (zone.Bake == null) continue;
                zones++;
                groups += zone.Bake.InstanceGroups.Count;
            }
            skipped = s_skipped.Count;
        }

        /// <summary>Zones baked from the pieces: this window's count (taken), or the session's.</summary>
        internal static int ChurnBakedFresh(bool window)
        {
            // The window count is returned and zeroed; the session count is only read.
            if (!window) return s_bakedFresh;
            int n = w_bakedFresh;
            w_bakedFresh = 0;
            return n;
        }

        /// <summary>Zones taken from the disk cache: this window's count (taken), or the session's.</summary>
        internal static int ChurnFromCache(bool window)
        {
            if (!window) return s_fromCache;
            int n = w_fromCache;
            w_fromCache = 0;
            return n;
        }

        internal static bool ChurnAnyWorkQueued()
        {
            foreach (Zone zone in _zones.Values) if (zone.Pending != null || (zone.Dirty && zone.Pieces.Count > 0)) return true;
            return s_holds.Count > 0;
        }

        internal static string ChurnQueuesSummary()
        {
            int settling = 0, baking = 0;
            // A zone counts as baking or as settling, never both.
            foreach (Zone zone in _zones.Values) { if (zone.Pending != null) baking++; else if (zone.Dirty && zone.Pieces.Count > 0) settling++; }
            return $"zones settling {settling}, bakes in flight {baking}, stand-in holds {s_holds.Count}";
        }

        internal static string MakeRealChurn()
        {
            var sb = new StringBuilder("made real ");
            // names[i] labels s_madeReal[i], so this order is read as the Reason values' order.
            string[] names = { "look/damage", "highlight", "burning", "removed", "key" };
            for (int i = 0; i < s_madeReal.Length; i++) sb.Append(i > 0 ? ", " : "").Append(names[i]).Append(' ').Append(s_madeReal[i]);
            // The per-reason tallies restart after each read.
            Array.Clear(s_madeReal, 0, s_madeReal.Length);
            return sb.Append("; skipped ").Append(w_skips).Append(" (").Append(w_pacerSkips).Append(" through the pacer)").ToString();
        }

        internal static string GraceChurn()
        {
            string s = $"stand-in holds released {w_holdsReleased} ({w_holdsCapped} at the 5 s cap), holding now {s_holds.Count}";
            // Also zeroes the skip counts MakeRealChurn reports, so MakeRealChurn must run first
            // within a window to see them.
            w_holdsReleased = w_holdsCapped = 0;
            w_skips = w_pacerSkips = 0;
            return s;
        }

        internal static void HeapTotals(out int zones, out int groups, out long matB, out long idB, out int pieces)
        {
            zones = groups = pieces = 0;
            matB = idB = 0;
            foreach (Zone zone in _zones.Values)
            {
                zones++;
                pieces += zone.Pieces.Count;
                if (zone.Bake == null) continue;
                foreach (ZoneInstanceGroup g in zone.Bake.InstanceGroups)
                {
                    groups++;
                    // Estimates 64 B per Matrix4x4 (16 floats) and 16 B per stored identity.
                    matB += g.Matrices.Count * 64L;
                    idB += g.Identities.Count * 16L;
                }
            }
        }

        internal static long HeapHolders(StringBuilder kinds)
        {
            int pieces = 0, drawn = 0;
            foreach (Zone zone in _zones.Values) { pieces += zone.Pieces.Count; if (zone.Bake != null) drawn += zone.Bake.Drawn.Count; }
            // Per entry: the ZDO reference and identity (~48 B with the dictionary slot), a drawn entry ~40 B.
            long bytes = pieces * 48L + drawn * 40L + (s_skipped.Count + s_holds.Count) * 32L;
            kinds.Append($"zone tracker piece maps {bytes / 1048576.0:0.0} MB ({pieces} piece(s), {drawn} drawn, {s_skipped.Count} skipped, {s_holds.Count} held); ");
            return bytes;
        }

        /// <summary>Every 30 s at debug level: how many pieces are skipped and where.</summary>
        internal static void SkipCensusTick()
        {
            // ShellPieces ticks every call; the census line itself is throttled to every 30 s and
            // only written with debug logging on and zones tracked.
            ShellPieces.Tick();
            float now = Time.unscaledTime;
            if (now < s_nextCensus) return;
            s_nextCensus = now + 30f;
            if (!EasyBakeLog.DebugOn() || _zones.Count == 0) return;
            int skipped = SkippedTotal(out int zones);
            EasyBakeLog.Debug($"[Skip] {skipped} piece(s) skipped in {zones} zone(s), {s_holds.Count} stand-in hold(s); skip {(SkipCreationActive() ? "on" : "off")}");
        }

        /// <summary>Every loaded object, counted by why it exists instead of being skipped.</summary>
        internal static string Census()
        {
            var why = new Dictionary<string, int>();
            int total = 0;
            // Null when the scene or accessor is missing; the census then reports zero objects.
            Dictionary<ZDO, ZNetView> scene = SceneInstances();
            if (scene != null)
                foreach (var kv in scene)
                {
                    if (kv.Value == null) continue;
                    total++;
                    // Objects are grouped by their Reason string and listed most frequent first.
                    string r = Reason(kv.Key);
                    why.TryGetValue(r, out int n);
                    why[r] = n + 1;
                }
            int baked = _zones.Values.Count(z => z.Bake != null);
            var sb = new StringBuilder($"[Census] {total} loaded object(s); {s_skipped.Count} piece(s) skipped (stand-ins), {s_holds.Count} held; {_zones.Count} zone(s) tracked, {baked} baked; skip {(SkipCreationActive() ? "on" : "off")}");
            foreach (var kv in why.OrderByDescending(k => k.Value)) sb.Append('\n').Append("  ").Append(kv.Value).Append(" - ").Append(kv.Key);
            return sb.ToString();
        }

        /// <summary>
        /// The checks run in order and the first that applies gives the answer, so a later reason
        /// is shown only when every earlier one passes.
        /// </summary>
        private static string Reason(ZDO zdo)
        {
            SkipEligibility.PrefabInfo info = SkipEligibility.Get(zdo.GetPrefab());
            if (!info.Bakeable) return "not baked: " + (info.Why ?? "?");
            if (!TryPiece(zdo, out Zone zone, out MeshBaker.PieceIdentity id)) return "piece in a zone not tracked yet";
            if (zone.Bake == null) return zone.Pieces.Count < BelriNiaPlugin.BatchingMinPiecesPerZone.Value ? "zone below MinPiecesPerZone" : "zone not baked yet";
            if (zone.Pinned.Contains(id)) return "handed back (changed)";
            // Undrawn pieces report the bake's class name; the FewCopies class is reported as it
            // is.
            if (!zone.Bake.Drawn.ContainsKey(id)) { string c = MeshBaker.ClassName(id); return c == MeshBaker.FewCopies ? c : "the bake does not draw it: " + c; }
            if (!info.SkipOk) return "drawn by the bake, kept: " + info.Why;
            if (s_skipped.ContainsKey(zdo)) return "drawn by the bake, skipped (a stand-in takes its place)";
            if (!SkipCreationActive()) return "drawn by the bake, skipping off";
            return "drawn by the bake, created before the bake landed";
        }

        /// <summary>The nearest piece to the camera's look (4 m ahead), of the named prefab when one is given.</summary>
        private static ZDO Target(string prefab, out Zone zone)
        {
            zone = null;
            Camera cam = Camera.main;
            // Aims 4 m ahead of the camera, falling back to the reference position, then to the
            // world origin.
            Vector3 at = cam != null ? cam.transform.position + cam.transform.forward * 4f : ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
            // Without a prefab the hash is 0, which matches every prefab.
            int hash = prefab != null ? prefab.GetStableHashCode() : 0;
            ZDO best = null;
            // With a prefab any distance is accepted; without one only pieces within 30 m (900
            // squared) count.
            float bestD = prefab != null ? float.MaxValue : 30f * 30f;
            foreach (Zone z in _zones.Values)
                foreach (ZDO zdo in z.Pieces.Keys)
                {
                    if (hash != 0 && zdo.GetPrefab() != hash) continue;
                    float d = (zdo.GetPosition() - at).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = zdo; zone = z; }
                }
            return best;
        }

        internal static IEnumerable<string> Why(string prefab)
        {
            ZDO zdo = Target(prefab, out Zone zone);
            // Being an iterator, none of this runs until the caller enumerates it.
            if (zdo == null) { yield return "[Why] no tracked building piece " + (prefab != null ? "'" + prefab + "'" : "near where you look"); yield break; }
            GameObject p = SafePrefab.Get(zdo.GetPrefab());
            // Target sets zone alongside a non-null ZDO, and the ZDO came from that zone's Pieces,
            // so the lookup cannot miss.
            MeshBaker.PieceIdentity id = zone.Pieces[zdo];
            SkipEligibility.PrefabInfo info = SkipEligibility.Get(zdo.GetPrefab());
            yield return $"[Why] '{(p != null ? p.name : zdo.GetPrefab().ToString())}' at {zdo.GetPosition()} in zone {zone.Coord}: {(s_skipped.ContainsKey(zdo) ? "skipped (a stand-in takes its place)" : ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null ? "real" : "not created")}";
            yield return $"[Why] eligibility: baked {info.Bakeable}, invulnerable {info.Invulnerable}, may skip {info.SkipOk}{(info.Why != null ? " (" + info.Why + ")" : "")}";
            yield return "[Why] " + Reason(zdo);
            if (zone.Bake != null && zone.Bake.Drawn.TryGetValue(id, out ZoneInstanceGroup g))
                yield return g != null
                    ? $"[Why] instanced: group of {g.Count} ({g.Look}), parts: {InstanceDefinition.Describe(g.Definition.Parts)}"
                    : $"[Why] {MeshBaker.ClassName(id)}: the zone's {zone.Bake.Batches.Count} near / {zone.Bake.FarBatches.Count} far batch(es) draw it (far tier {(zone.Bake.ShowingFarTier ? "showing" : "not showing")})";
        }

        /// <summary>For 30 s: the piece's instanced look drawn 2 m above it twice, copy 1 through the instanced
        /// draw, copy 2 through a plain mesh draw, to tell which path fails.</summary>
        internal static string DrawTest(string prefab)
        {
            ZDO zdo = Target(prefab, out Zone zone);
            if (zdo == null) return "[DrawTest] no tracked building piece " + (prefab != null ? "'" + prefab + "'" : "near where you look");
            GameObject p = SafePrefab.Get(zdo.GetPrefab());
            var key = new InstanceKey(zdo.GetPrefab(), WearLooks.Of(zdo, p));
            // Uses the definition cache for the piece's prefab and current wear look, and returns
            // the cache's reason when there is none.
            if (!InstanceDefinitionCache.TryGet(key, out InstanceDefinition def))
                return "[DrawTest] '" + (p != null ? p.name : "?") + "' has no instancing definition: " + InstanceDefinitionCache.WhyNot(key);
            // The definition's local offset comes first, then the piece's ZDO transform, then a 2
            // m lift in world space.
            Matrix4x4 m = Matrix4x4.Translate(Vector3.up * 2f) * Matrix(zdo) * def.LocalOffset;
            // Replaces any running test; only one test draws at a time.
            s_test = (def, m, Time.unscaledTime + 30f, p.name);
            return "[DrawTest] '" + p.name + "' for 30 s, 2 m above it: copy 1 instanced, copy 2 (1.5 m aside) plain";
        }

        /// <summary>
        /// One-entry list reused for each part's instanced draw call.
        /// </summary>
        private static readonly List<Matrix4x4> s_testList = new List<Matrix4x4>(1);

        private static void DrawTestTick()
        {
            if (s_test.def == null) return;
            // The test ends after its 30 s or once its definition is no longer alive.
            if (Time.unscaledTime > s_test.until || !s_test.def.IsAlive()) { s_test = default; return; }
            // The plain copy is shifted 1.5 m along world x from the instanced one.
            Matrix4x4 aside = Matrix4x4.Translate(Vector3.right * 1.5f) * s_test.m;
            foreach (InstancePart part in s_test.def.Parts)
            {
                s_testList.Clear();
                s_testList.Add(s_test.m * part.FromFirst);
                Graphics.RenderMeshInstanced(part.RenderParams, part.NearMesh, part.SubMesh, s_testList);
                Graphics.RenderMesh(part.RenderParams, part.NearMesh, part.SubMesh, aside * part.FromFirst);
            }
        }
    }

    // Pieces the bake draws are not created while skipping is on: the create returns nothing, the ZDO reads as
    // created, and a stand-in collider takes the piece's place. The zone-load diagnostics time each create here.
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class ZNetScene_CreateObject_Skip
    {
        [HarmonyPrefix]
        private static bool Prefix(ZDO __0, ref GameObject __result)
        {
            // Called before any check, so every create is timed even with batching off.
            EbmZoneLoadDiag.OnePre();
            if (!BelriNiaPlugin.BatchingActive()) return true;
            using (EbmPatchMarkers.SkipCreation.Auto())
                if (!ZoneTracker.TrySkipCreation(__0)) return true;
            // Returning false skips the game's create and leaves a null result, which the pacer
            // sees for ZDOs in s_justSkipped.
            __result = null;
            return false;
        }

        /// <summary>
        /// Runs last among postfixes, so the diagnostics see the final result, null for skipped
        /// pieces.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(ZDO __0, GameObject __result) => EbmZoneLoadDiag.OnePost(__0, __result);
    }
}
