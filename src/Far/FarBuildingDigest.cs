using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using BelriNia.EasyBake.Far;
using Object = UnityEngine.Object;

namespace BelriNia.EasyBake.Far {
static internal class FarBuildingDigest
{
	internal sealed class PrefabClass
	{
		public bool Draw;
		public string Name;
		public float Height;
		public float Extent;
		// Distance at which this piece's last LOD would swap (its group size over
		// the last LOD's screen-relative height). Infinite when there is no LODGroup.
		public float LodU = float.PositiveInfinity;
	}

	// The most far pieces one zone keeps.
	internal const int MaxPiecesPerZone = 20000;
	// Zone coordinates past this are out of any world's reach; the on-disk index drops them too.
	internal const int ZoneLimit = 160;
	// Pieces dropped from cached digests whose prefabs no longer draw.
	internal static int s_cacheDropped;
	internal static bool s_saidCacheDrop;

	// ---------------------------------------------------------------- the digest

	internal static event Action<Vector2s> Changed;

	internal static string LastReject;

	static int s_ringIdx;
	static bool s_indexDirty;
	static float s_indexWriteAt;
	static bool s_cacheLoaded;
	// Index reads from the earlier world's generation must not restart this world's read.
	static int s_indexReadsPending;
	static int s_indexGen;

	// One lap over the ring: the digest has read every zone of the reach once.
	internal static bool LapDone => s_ring.Count > 0 && s_lapScans >= s_ring.Count;
	static int s_lapScans;
	static float s_lapStartedAt = -1f;
	static bool s_lapSaid;

	// Logs once when the digest's first lap over the ring is done.
	internal static void NoteLapState(bool baseBudgetNow)
	{
		if (s_lapStartedAt < 0) s_lapStartedAt = Time.unscaledTime;
		if (!LapDone) {
			// The ring restarted after the lap was logged, so the lap is timed afresh.
			if (s_lapSaid) { s_lapSaid = false; s_lapStartedAt = Time.unscaledTime; }
			return;
		}
		if (s_lapSaid) return;
		s_lapSaid = true;
		EasyBakeLog.Info($"[FarBuildings] digest first lap done (1.2.476): {s_ring.Count} zone(s) of the ring read once in {Time.unscaledTime - s_lapStartedAt:0.0} s; "
			+ (baseBudgetNow
				? $"the digest now runs on the main-thread budget ({FarBuildings.BudgetMs:0.##} ms a frame, half of it scanning) instead of the arrival / cold budget (FarDigestBaseBudgetAfterLap)"
				: "FarDigestBaseBudgetAfterLap is off: the digest keeps the frame's far budget"));
	}

	// ------------------------------------ changed-zones-only scan

	// A zone whose sector object count has not changed since its last scan is skipped.
	// Every SafetyRescanSeconds it is re-read once anyway, and the following stamp counts
	// whether that re-read found a change.
	const float SafetyRescanSeconds = 60f;
	const int MaxUnchangedChecksPerStep = 512;
	static int s_skippedUnchanged;
	static int s_safetyRescans;
	static int s_safetyFoundChange;
	static bool s_pendingSafety;
	static ulong s_safetyPrint;

	struct ZoneStamp { public int Count; public float At; public ulong Print; }
	static readonly Dictionary<Vector2s, ZoneStamp> s_stamps = new Dictionary<Vector2s, ZoneStamp>();
	internal static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> s_objectsBySector = MakeSectorsRef();

	static AccessTools.FieldRef<ZDOMan, List<ZDO>[]> MakeSectorsRef()
	{
		try {
			return AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
		} catch (Exception ex) {
			EasyBakeLog.Info("[FarBuildings] changed-zones-only unavailable (no ZDOMan.m_objectsBySector: " + ex.Message + "): every zone is scanned as before");
			return null;
		}
	}

	// Quiet polling: fewer unchanged-zone checks a step, scaled with the ring, and a fixed
	// per-zone offset of up to 20 s on each zone's safety re-read so they do not all fall
	// in the same step.
	internal static int s_capOnlyChanges;
	static bool QuietPolling => BelriNiaPlugin.FarBuildingsQuietPolling != null && BelriNiaPlugin.FarBuildingsQuietPolling.Value;
	/// <summary>
	/// With quiet polling, a ring of 4000 zones allows 100 checks a step. Any ring under 1280 zones
	/// gets the floor of 32.
	/// </summary>
	static int UnchangedChecksThisStep => QuietPolling ? Mathf.Max(32, s_ring.Count / 40) : MaxUnchangedChecksPerStep;
	/// <summary>
	/// Zone (1, 2): (73 ^ 358) &amp; 1023 = 303, and 303 / 1023 * 20 ≈ 5.9 s. The mask keeps
	/// negative coordinates within 0..1023 too.
	/// </summary>
	static float RescanJitter(Vector2s z) => QuietPolling ? ((z.x * 73 ^ z.y * 179) & 1023) / 1023f * 20f : 0f;

	internal static bool ChangedOnly => BelriNiaPlugin.FarBuildingsChangedZonesOnly != null && BelriNiaPlugin.FarBuildingsChangedZonesOnly.Value;
	static int s_changedOnlySaid = -1;

	// Far-piece prefab classes are immutable for a session, so the per-ZDO string ops in
	// the digest's hottest loop happen once per prefab instead of once per ZDO.
	static readonly Dictionary<int, PrefabClass> s_class = new Dictionary<int, PrefabClass>();

	internal static PrefabClass Classify(int hash)
	{
		// Every hash is cached after its first lookup, including those that end up not drawn.
		if (s_class.TryGetValue(hash, out var hit)) return hit;
		var c = new PrefabClass();
		s_class[hash] = c;
		if (FarBakeSources.IsBake(hash)) {
			// A baked blueprint: drawn, with no height of its own.
			c.Name = "VA_BakeParent";
			c.Draw = true;
			c.Height = 0f;
			return c;
		}
		var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
		if (prefab == null) return c;
		c.Name = prefab.name;
		if (prefab.GetComponent<WearNTear>() == null) return c;
		if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null
			|| prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null
			|| prefab.GetComponent<Pickable>() != null) return c;
		var znv = prefab.GetComponent<ZNetView>();
		if (znv != null && znv.m_distant) return c;
		if (prefab.GetComponentInChildren<Rigidbody>(true) != null) return c;
		if (prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null
			|| prefab.GetComponent<Plant>() != null) return c;
		var local = FarBuildingSources.LocalBounds(prefab);
		if (local.size == Vector3.zero) return c;
		var piece = prefab.GetComponent<Piece>();
		var extent = Mathf.Max(local.size.x, Mathf.Max(local.size.y, local.size.z));
		// Furniture and misc pieces smaller than 2.5 m on every axis are not drawn far away.
		if (piece != null && (piece.m_category == Piece.PieceCategory.Furniture
			|| piece.m_category == Piece.PieceCategory.Misc) && extent < 2.5f) return c;
		c.Height = local.max.y;
		c.Extent = extent;
		var lodg = prefab.GetComponentInChildren<LODGroup>(true);
		if (lodg != null) {
			var lods = lodg.GetLODs();
			var last = lods.Length > 0 ? lods[lods.Length - 1].screenRelativeTransitionHeight : 0f;
			// A group size of 10 with a last transition height of 0.02 gives 500.
			if (last > 1e-5f && lodg.size > 0f) c.LodU = lodg.size / last;
		}
		c.Draw = true;
		return c;
	}

	// The digest reads the real ZDOs in range. Only what drawing needs is kept per piece.
	internal static readonly Dictionary<Vector2s, FarZone> Zones = new Dictionary<Vector2s, FarZone>();
	static readonly List<Vector2s> s_ring = new List<Vector2s>();
	static Vector3 s_ringCenter = new Vector3(float.MaxValue, 0, 0);
	static float s_ringBuiltAt = -999f;
	static readonly List<ZDO> s_buf = new List<ZDO>();
	static readonly List<FarPiece> s_pieces = new List<FarPiece>();
	static readonly SimulationDistance s_oneSector = new SimulationDistance(0, 0, false);
	static readonly HashSet<Vector2s> s_seen = new HashSet<Vector2s>();
	static readonly List<Vector2s> s_ringPrev = new List<Vector2s>();

	// The ring: every zone within reach of this player and, on a server that sends, of
	// each peer. Rebuilt when the player moves 128 m, otherwise every five seconds.
	static void RebuildRingIfNeeded(bool authoritative)
	{
		var me = ZNet.instance.GetReferencePosition();
		var moved = (me - s_ringCenter).sqrMagnitude > 128f * 128f;
		// Peers move too, so the ring is rebuilt every five seconds even without a move.
		if (!moved && Time.unscaledTime - s_ringBuiltAt < 5f) return;
		s_ringBuiltAt = Time.unscaledTime;
		s_ringCenter = me;
		var seen = s_seen;
		seen.Clear();
		// Compare before and after rather than clearing: a player hopping back and
		// forth between two spots would restart the round-robin every five seconds.
		s_ringPrev.Clear();
		s_ringPrev.AddRange(s_ring);
		s_ring.Clear();
		AddRing(me, FarBuildings.Reach, seen);
		if (authoritative && FarBuildings.ServerSends) {
			foreach (var peer in ZNet.instance.GetPeers()) {
				if (peer == null) continue;
				AddRing(peer.m_refPos, FarBuildings.Reach, seen);
			}
		}
		// Only a move or a different zone list restarts the round-robin and the lap count.
		if (moved || !SameRing()) { s_ringIdx = 0; s_lapScans = 0; }
		s_ringPrev.Clear();
	}

	static bool SameRing()
	{
		if (s_ring.Count != s_ringPrev.Count) return false;
		for (var i = 0; i < s_ring.Count; i++)
			if (s_ring[i].x != s_ringPrev[i].x || s_ring[i].y != s_ringPrev[i].y) return false;
		return true;
	}

	static void AddRing(Vector3 center, float reach, HashSet<Vector2s> seen)
	{
		var z = ZoneSystem.GetZone(center);
		// With a reach of 1000 m, n = 16 and r2 = 1064², so zone offsets up to about 16.6 zones
		// away are kept.
		var n = Mathf.CeilToInt(reach / 64f);
		var r2 = (reach + 64f) * (reach + 64f);
		for (var dz = -n; dz <= n; dz++)
			for (var dx = -n; dx <= n; dx++) {
				var cx = z.x + dx;
				var cy = z.y + dz;
				if (Math.Abs(cx) > ZoneLimit || Math.Abs(cy) > ZoneLimit) continue;
				if ((dx * dx + dz * dz) * (64f * 64f) > r2) continue;
				var v = new Vector2s(cx, cy);
				if (seen.Add(v)) s_ring.Add(v);
			}
	}

	// The object count of the zone's sector list in ZDOMan; -1 when that list cannot be read.
	static int SectorCount(ZDOMan zdoMan, Vector2s zone)
	{
		var i = (int)ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
		var sectors = s_objectsBySector != null ? s_objectsBySector(zdoMan) : null;
		if (i < 0 || sectors == null || i >= sectors.Length) return -1;
		var l = sectors[i];
		return l == null ? 0 : l.Count;
	}

	// True when the zone's sector count still matches its last stamp and its safety
	// re-read is not yet due.
	static bool Unchanged(ZDOMan zdoMan, Vector2s zone)
	{
		// A zone with no stamp is always scanned.
		if (!s_stamps.TryGetValue(zone, out var stamp)) return false;
		var count = SectorCount(zdoMan, zone);
		// An unreadable sector list (-1) or a count change forces a scan.
		if (count < 0 || count != stamp.Count) return false;
		if (Time.unscaledTime - stamp.At < SafetyRescanSeconds) return true;
		// Due for a safety re-read: the next stamp compares prints and counts a change.
		s_safetyRescans++;
		s_pendingSafety = true;
		// Only one print is pending, and it is read by the Stamp that Step calls right after this
		// zone's scan.
		s_safetyPrint = stamp.Print;
		return false;
	}

	static void Stamp(ZDOMan zdoMan, Vector2s zone)
	{
		var print = Zones.TryGetValue(zone, out var cur) ? cur.Print : 0UL;
		if (s_pendingSafety) {
			s_pendingSafety = false;
			if (print != s_safetyPrint) s_safetyFoundChange++;
		}
		s_stamps[zone] = new ZoneStamp {
			Count = SectorCount(zdoMan, zone),
			// Quiet polling: a per-zone offset delays this zone's next safety re-read.
			At = Time.unscaledTime + RescanJitter(zone),
			Print = print
		};
		// Past 40000 stamps all are dropped, and every zone is read again on its next turn.
		if (s_stamps.Count > 40000) s_stamps.Clear();
	}

	/// <summary>
	/// Rounds positions to 0.1 m while PieceHash uses 0.01 m. Two pieces of one prefab within the
	/// same 0.1 m cell share a key, so the held-zone merge and CapsDiffer treat them as one.
	/// </summary>
	static long PieceKey(FarPiece p) =>
		p.Prefab * 73856093L
		^ Mathf.RoundToInt(p.Pos.x * 10f) * 19349663L
		^ Mathf.RoundToInt(p.Pos.y * 10f) * 83492791L
		^ Mathf.RoundToInt(p.Pos.z * 10f) * 2654435761L;

	internal static byte CapLevel(float buildup)
	{
		// The negated test also sends NaN to 0.
		if (!(buildup > 0.25f)) return 0;
		// A buildup of 0.5 gives 1.33, which rounds to 1. A buildup of 1 gives 4. A buildup of
		// 0.26 rounds to 0, which the clamp lifts to 1.
		return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01((buildup - 0.25f) / 0.75f) * 4f), 1, 4);
	}

	static bool CapsDiffer(FarPiece[] old, List<FarPiece> now)
	{
		var any = false;
		// When no old piece had snow, any snow now is a difference, and no key table is needed.
		foreach (var o in old) if (o.Cap != 0) { any = true; break; }
		if (!any) {
			foreach (var p in now) if (p.Cap != 0) return true;
			return false;
		}
		s_capOld.Clear();
		foreach (var o in old) s_capOld[PieceKey(o)] = o.Cap;
		foreach (var p in now) {
			// This runs only when the prints already match. A key missing from the old set, or a
			// different cap level, counts as a change.
			if (!s_capOld.TryGetValue(PieceKey(p), out var c) || c != p.Cap) { s_capOld.Clear(); return true; }
		}
		s_capOld.Clear();
		return false;
	}

	static readonly HashSet<long> s_union = new HashSet<long>();
	static readonly Dictionary<long, byte> s_capOld = new Dictionary<long, byte>();

	static void ScanZone(ZDOMan zdoMan, Vector2s zone, bool held)
	{
		if (held) s_heldScans++; else s_loadedScans++;
		s_buf.Clear();
		zdoMan.FindSectorObjects(zone, s_oneSector, s_buf, null);
		s_pieces.Clear();
		FarBundleTrees.BeginZone();
		// Pieces past MaxPiecesPerZone are dropped from this scan.
		for (var i = 0; i < s_buf.Count && s_pieces.Count < MaxPiecesPerZone; i++) {
			var zdo = s_buf[i];
			if (zdo == null || !zdo.IsValid()) continue;
			var pos = zdo.GetPosition();
			if (pos.y > 3000f) continue;
			// Sector lookup can return objects placed outside this zone. Only pieces inside it are
			// kept, which Deserialize also demands.
			if (ZoneSystem.GetZone(pos) != zone) continue;
			var hash = zdo.GetPrefab();
			if (hash == FarBakeSources.BakeParentHash) {
				var id = FarBakeSources.IdFor(zdo);
				// A bake parent is classified by its bake id, so Classify sees it as a baked
				// blueprint.
				if (id != 0) hash = id;
			}
			FarBundleTrees.Note(zdo, hash, pos);
			if (!Classify(hash).Draw) continue;
			s_pieces.Add(new FarPiece {
				Prefab = hash,
				Pos = pos,
				Rot = zdo.GetRotation(),
				// Snow cover level from the ZDO's own buildup value.
				Cap = CapLevel(zdo.GetFloat(ZDOVars.s_snow, 0f)),
				CreatorKnown = true, World = zdo.GetLong(ZDOVars.s_creator, 0L) == 0L
			});
		}
		s_buf.Clear();
		FarBundleTrees.EndZone(zone, held);

		if (held) {
			// An empty snapshot of a held zone never clears it.
			if (s_pieces.Count == 0) return;
			Zones.TryGetValue(zone, out var prev);
			var before = prev != null ? prev.Pieces.Length : 0;
			// A held zone's snapshot may miss pieces, so merge the previous pieces back in
			// instead of trusting a shrink.
			if (prev != null) {
				s_union.Clear();
				foreach (var p in s_pieces) s_union.Add(PieceKey(p));
				foreach (var p in prev.Pieces)
					if (s_union.Add(PieceKey(p))) s_pieces.Add(p);
			}
			if (s_pieces.Count > MaxPiecesPerZone) s_pieces.RemoveRange(MaxPiecesPerZone, s_pieces.Count - MaxPiecesPerZone);
			// A held zone only ever grows, so a scan that adds nothing is ignored.
			if (prev != null && s_pieces.Count <= before) return;
			s_heldZonesGrown++;
			s_heldPiecesAdded += s_pieces.Count - before;
			// A grown held zone keeps the server origin flag of its previous record.
			ApplyScan(zone, s_pieces, prev != null && prev.FromServer);
		} else {
			ApplyScan(zone, s_pieces, false);
		}
	}

	// Applies a scan unless it matches the zone's current digest. A snow cover change alone
	// updates the pieces in place; a same set that now knows its creators replaces the
	// cached copy.
	static void ApplyScan(Vector2s zone, List<FarPiece> pieces, bool fromServer)
	{
		Zones.TryGetValue(zone, out var prev);
		// Counts as "no change" when an empty scan meets a zone that has no record, or a non-empty
		// scan has the same print as the record. An empty scan of a recorded zone falls through to
		// Apply, which removes it.
		if (pieces.Count == 0 ? prev == null : prev != null && prev.Print == Fingerprint(pieces)) {
			if (prev != null && pieces.Count > 0 && CapsDiffer(prev.Pieces, pieces)) {
				prev.Pieces = pieces.ToArray();
				s_capOnlyChanges++;
				if (FarSnow.Layer) return;
				Changed?.Invoke(zone);
			} else if (prev != null && pieces.Count > 0 && prev.Pieces.Length > 0
				&& !prev.Pieces[0].CreatorKnown && pieces[0].CreatorKnown) {
				// Same set, now with creator knowledge: keep it and rewrite the cached copy.
				prev.Pieces = pieces.ToArray();
				FarCache.Write(FarCacheScope.World, "far-buildings", ZoneKey(zone), Serialize(prev.Pieces, prev.Print));
			}
			return;
		}
		Apply(zone, pieces.ToArray(), fromServer);
	}

	internal static void Apply(Vector2s zone, FarPiece[] pieces, bool fromServer, bool fromCache = false)
	{
		var print = Fingerprint(pieces);
		Zones.TryGetValue(zone, out var prev);
		// The same print is a no-op, including a cache read that arrives after a live scan.
		if (prev != null && prev.Print == print) return;
		// An empty set means the last far piece in the zone was removed: the zone must
		// leave the dictionary or the renderer keeps drawing it.
		if (pieces.Length == 0) {
			if (prev == null) return;
			Zones.Remove(zone);
			FarCache.Forget(FarCacheScope.World, "far-buildings", ZoneKey(zone));
		} else {
			Zones[zone] = new FarZone { Zone = zone, Pieces = pieces, Print = print, FromServer = fromServer };
			// fromCache: these bytes were just read back from this save's own file,
			// so writing them back is writing down what is on disk.
			if (fromCache && FarCache.SkipUnchangedSaves) FarCache.NoteUnchangedSaveSkipped();
			else if (prev == null && FarCache.SkipUnchangedSaves && FarCache.Enabled) WriteUnlessSame(zone, pieces, print);
			else {
				FarCache.Write(FarCacheScope.World, "far-buildings", ZoneKey(zone), Serialize(pieces, print));
				s_indexDirty = true;
			}
		}
		// Removal also changes the index, which lists only zones still in the dictionary.
		if (pieces.Length == 0) s_indexDirty = true;
		FarBuildings.S.Zones = Zones.Count;
		FarBuildings.S.Pieces += pieces.Length - (prev != null ? prev.Pieces.Length : 0);
		Changed?.Invoke(zone);
	}

	// A zone new to this session reads its cached file back first and skips the write
	// when the stored print already matches.
	static void WriteUnlessSame(Vector2s zone, FarPiece[] pieces, ulong print)
	{
		var gen = s_indexGen;
		FarCache.ReadAsync(FarCacheScope.World, "far-buildings", ZoneKey(zone), bytes => {
			// A read that finishes after a world change belongs to the old world and is dropped.
			if (gen != s_indexGen) return;
			// The zone changed again, or left, while this read was pending. A later Apply covers
			// it.
			if (!Zones.TryGetValue(zone, out var now) || now.Print != print) return;
			// The file starts with the 8-byte print, so a match is found without decoding the
			// pieces.
			if (bytes != null && bytes.Length >= 8 && BitConverter.ToUInt64(bytes, 0) == print) {
				FarCache.NoteUnchangedSaveSkipped();
				if (!s_indexListed.Contains(zone)) s_indexDirty = true; // grew into a cache file
				return;
			}
			FarCache.Write(FarCacheScope.World, "far-buildings", ZoneKey(zone), Serialize(pieces, print));
			s_indexDirty = true;
		});
	}

	static readonly HashSet<Vector2s> s_indexListed = new HashSet<Vector2s>();

	internal static string ZoneKey(Vector2s z) => FarCache.Key("zone", z.x, z.y);

	// An order-independent content hash of a zone's pieces.
	internal static ulong Fingerprint(FarPiece[] pieces)
	{
		// Summing makes the print independent of piece order. Overflow wraps. The count term keeps
		// an extra piece from vanishing into the sum. An empty set prints 0, the same value Stamp
		// uses for a zone with no record.
		ulong sum = (ulong)pieces.Length * 0x9E3779B97F4A7C15UL;
		for (var i = 0; i < pieces.Length; i++) sum += PieceHash(pieces[i]);
		return sum;
	}

	internal static ulong Fingerprint(List<FarPiece> pieces)
	{
		ulong sum = (ulong)pieces.Count * 0x9E3779B97F4A7C15UL;
		for (var i = 0; i < pieces.Count; i++) sum += PieceHash(pieces[i]);
		return sum;
	}

	static ulong PieceHash(FarPiece p)
	{
		ulong h = (uint)p.Prefab;
		h = Mix(h ^ (uint)Mathf.RoundToInt(p.Pos.x * 100f));
		h = Mix(h ^ (uint)Mathf.RoundToInt(p.Pos.y * 100f));
		h = Mix(h ^ (uint)Mathf.RoundToInt(p.Pos.z * 100f));
		// The rotation is hashed in its quantised form. This is the same form Serialize stores, so
		// a round trip through the cache keeps the fingerprint.
		h = Mix(h ^ ((ushort)Q(p.Rot.x)
			| ((ulong)(ushort)Q(p.Rot.y) << 16)
			| ((ulong)(ushort)Q(p.Rot.z) << 32)
			| ((ulong)(ushort)Q(p.Rot.w) << 48)));
		return h;
	}

	static ulong Mix(ulong x)
	{
		x ^= x >> 33; x *= 0xFF51AFD7ED558CCDUL;
		x ^= x >> 33; x *= 0xC4CEB9FE1A85EC53UL;
		x ^= x >> 33;
		return x;
	}

	internal static byte[] Serialize(FarPiece[] pieces, ulong print)
	{
		using (var ms = new MemoryStream(12 + pieces.Length * 24))
		using (var w = new BinaryWriter(ms)) {
			w.Write(print);
			w.Write(pieces.Length);
			foreach (var p0 in pieces) {
				var p = p0;
				w.Write(p.Prefab);
				w.Write(p.Pos.x); w.Write(p.Pos.y); w.Write(p.Pos.z);
				w.Write(Q(p.Rot.x)); w.Write(Q(p.Rot.y)); w.Write(Q(p.Rot.z)); w.Write(Q(p.Rot.w));
				w.Write((byte)((p.CreatorKnown ? 1 : 0) | (p.World ? 2 : 0)));
			}
			return ms.ToArray();
		}
	}

	// Null on anything that does not add up: wrong size, non-finite position, a piece
	// outside the zone it was sent for, rotation that cannot normalise, or a fingerprint
	// mismatch. Pieces carry a trailing flags byte when the size says so.
	internal static FarPiece[] Deserialize(byte[] data, Vector2s expectZone, out ulong print)
	{
		print = 0;
		LastReject = null;
		if (data == null || data.Length < 12) { LastReject = "short"; return null; }
		try {
			using (var r = new BinaryReader(new MemoryStream(data, false))) {
				print = r.ReadUInt64();
				var count = r.ReadInt32();
				// The stride is derived from the size: 25 with the flags byte, else 24.
				var withCap = count >= 0 && data.Length == 12 + count * 25;
				// Serialize writes 25 bytes a piece: prefab 4, position 12, rotation 8, flags 1.
				// Three pieces make 12 + 75 = 87 bytes. The older flagless form would be 84.
				if (count < 0 || count > MaxPiecesPerZone || (!withCap && data.Length != 12 + count * 24)) { LastReject = "size"; return null; }
				var pieces = new FarPiece[count];
				for (var i = 0; i < count; i++) {
					var prefab = r.ReadInt32();
					var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
					var rot = new Quaternion(Dq(r.ReadInt16()), Dq(r.ReadInt16()), Dq(r.ReadInt16()), Dq(r.ReadInt16()));
					var flags = withCap ? r.ReadByte() : (byte)0;
					if (!Finite(pos)) { LastReject = "position not finite"; return null; }
					if (ZoneSystem.GetZone(pos) != expectZone) { LastReject = "a piece outside the zone"; return null; }
					// A quantised unit rotation decodes to a length near 1, so a length under 0.5
					// means the bytes were not a rotation.
					if (Mathf.Sqrt(rot.x * rot.x + rot.y * rot.y + rot.z * rot.z + rot.w * rot.w) < 0.5f) { LastReject = "rotation"; return null; }
					pieces[i] = new FarPiece { Prefab = prefab, Pos = pos, Rot = rot, CreatorKnown = (flags & 1) != 0, World = (flags & 2) != 0 };
				}
				// The print is recomputed from the decoded pieces. It still matches what Serialize
				// wrote because positions are stored as full floats and Q(Dq(s)) gives back s for
				// every stored rotation short.
				if (Fingerprint(pieces) != print) { LastReject = "fingerprint"; return null; }
				return pieces;
			}
		} catch (Exception ex) { LastReject = "parse: " + ex.GetType().Name; return null; }
	}

	static short Q(float v) => (short)Mathf.Clamp(Mathf.RoundToInt(v * 32767f), -32767, 32767);
	static float Dq(short v) => v / 32767f;
	static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
		&& !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

	internal static void ResetForWorld()
	{
		Zones.Clear();
		FarBuildings.S.Pieces = 0;
		s_ring.Clear();
		s_ringIdx = 0;
		s_lapScans = 0;
		s_lapSaid = false;
		s_cacheLoaded = false;
		s_indexDirty = false;
		s_stamps.Clear();
		// A late read from the earlier world's generation is ignored.
		s_indexGen++;
		s_indexReadsPending = 0;
		s_indexListed.Clear();
		// With the centre this far away, the next step counts as a move and rebuilds the ring.
		s_ringCenter = new Vector3(float.MaxValue, 0, 0);
	}

	static void LoadIndexFromCache()
	{
		if (!FarCache.Ready) return;
		s_cacheLoaded = true;
		var gen = s_indexGen;
		s_indexReadsPending = 1;
		FarCache.ReadAsync(FarCacheScope.World, "far-buildings", FarCache.Key("zone-index"), data => {
			if (gen != s_indexGen) return;
			// Each entry is 4 bytes: x then y as 16-bit values. The cap is 800,000 bytes, which is
			// 200,000 entries.
			if (data == null || data.Length % 4 != 0 || data.Length > 40000 * 4 * 5) { IndexReadDone(gen); return; }
			var found = 0;
			for (var i = 0; i < data.Length; i += 4) {
				var o = new Vector2s(BitConverter.ToInt16(data, i), BitConverter.ToInt16(data, i + 2));
				// Zone numbers past the world's bound are dropped here instead of asking
				// the disk for their files.
				if (Math.Abs(o.x) > ZoneLimit || Math.Abs(o.y) > ZoneLimit) continue;
				s_indexListed.Add(o);
				if (Zones.ContainsKey(o)) continue; // the live scan has already delivered this zone
				{
				var zone = o;
				s_indexReadsPending++;
				FarCache.ReadAsync(FarCacheScope.World, "far-buildings", ZoneKey(zone), bytes => {
					// Released before the generation check so that a stale or rejected read still
					// lets the index write go ahead.
					IndexReadDone(gen);
					if (gen != s_indexGen) return;
					var pieces = Deserialize(bytes, zone, out var zonePrint);
					// A digest that held prefabs this build no longer classifies as draw pieces
					// is dropped once and rewritten, instead of reading back as a ghost zone forever.
					if (pieces != null) {
						var keep = 0;
						for (var k = 0; k < pieces.Length; k++) if (Classify(pieces[k].Prefab).Draw) keep++;
						if (keep != pieces.Length) {
							var fixedUp = new FarPiece[keep];
							var j = 0;
							foreach (var p in pieces) if (Classify(p.Prefab).Draw) fixedUp[j++] = p;
							s_cacheDropped += pieces.Length - keep;
							// The reduced set goes through the writing path, so the cache file is
							// rewritten without the dropped prefabs.
							if (!Zones.ContainsKey(zone)) Apply(zone, fixedUp, false);
							pieces = null; // the rewrite above owns this zone's cache entry now
						}
					}
					// fromCache: the bytes came from this zone's own file, so they are not written
					// back.
					if (pieces != null && !Zones.ContainsKey(zone)) Apply(zone, pieces, false, fromCache: true);
				});
				found++;
				}
			}
			IndexReadDone(gen);
			s_saidCacheDrop = false;
			EasyBakeLog.Info($"[FarBuildings] far cache: {found} zone(s) with far pieces listed for this world.");
		});
	}

	static void IndexReadDone(int gen) { if (gen == s_indexGen && s_indexReadsPending > 0) s_indexReadsPending--; }

	static void WriteIndexToCache()
	{
		// From the zone dictionary, not the index list: a zone whose cache file failed
		// to write this session must not be dropped from the index while it still draws.
		s_indexListed.Clear();
		foreach (var z in Zones.Keys) s_indexListed.Add(z);
		// Four bytes per zone, matching the layout the index reader expects.
		var data = new byte[Zones.Count * 4];
		var j = 0;
		foreach (var z in Zones.Keys) {
			BitConverter.GetBytes(z.x).CopyTo(data, j);
			BitConverter.GetBytes(z.y).CopyTo(data, j + 2);
			j += 4;
		}
		FarCache.Write(FarCacheScope.World, "far-buildings", FarCache.Key("zone-index"), data);
	}

	static int s_heldScans;
	static int s_loadedScans;
	static int s_heldZonesGrown;
	static int s_heldPiecesAdded;
	static float s_nextDigestLog;

	internal static void Step(long deadline)
	{
		var zdoMan = ZDOMan.instance;
		if (zdoMan == null || ZoneSystem.instance == null) return;
		if (!s_cacheLoaded) LoadIndexFromCache();
		var authoritative = ZNet.instance.IsServer();
		var cmode = ChangedOnly ? 1 : 0;
		if (cmode != s_changedOnlySaid) {
			s_changedOnlySaid = cmode;
			EasyBakeLog.Info($"[FarBuildings] digest changed-zones-only {(cmode == 1 ? "ON" : "OFF")} (1.2.477): {(cmode == 1 ? $"a zone is read again only when its object count changed, plus a safety re-read every {SafetyRescanSeconds:0} s" : "every zone of the ring is read again round-robin")}; ring {FarBuildingDigest.s_ring.Count} zone(s)");
		}
		RebuildRingIfNeeded(authoritative);
		if (s_ring.Count == 0) return;
		var scanned = 0;
		var skipped = 0;
		// A step reads each ring zone at most once, even when the deadline would allow more.
		while (Stopwatch.GetTimestamp() < deadline && scanned < s_ring.Count) {
			if (s_ringIdx >= s_ring.Count) s_ringIdx = 0;
			var z = s_ring[s_ringIdx++];
			scanned++; s_lapScans++;
			// A client's unloaded zone is "held": its ZDOs may be incomplete. A server never
			// holds.
			var held = !authoritative && !ZoneSystem.instance.IsZoneLoaded(z);
			if (ChangedOnly && Unchanged(zdoMan, z)) {
				s_skippedUnchanged++;
				// Skipped checks have their own cap per step. Once it is reached the step ends,
				// even though budget remains.
				if (++skipped < UnchangedChecksThisStep) continue;
				break;
			}
			ScanZone(zdoMan, z, held);
			Stamp(zdoMan, z);
		}
		if (Time.unscaledTime >= s_nextDigestLog) {
			if (s_heldScans > 0 || s_loadedScans > 0) {
				s_nextDigestLog = Time.unscaledTime + 30f;
				EasyBakeLog.Debug($"[FarBuildings] digest, last 30 s: {s_loadedScans} loaded-zone scan(s), {s_heldScans} held-zone scan(s) "
					+ $"({s_heldZonesGrown} zone(s) grew, +{s_heldPiecesAdded} piece(s) from held ZDOs); ring {s_ring.Count} zone(s) out to {FarBuildings.Reach:0} m; {Zones.Count} zone(s) with far pieces; "
					+ $"changed-zones-only {(ChangedOnly ? "on" : "off")}: {s_skippedUnchanged} unchanged zone(s) skipped, {s_safetyRescans} safety rescan(s), {s_safetyFoundChange} of them found a change");
				s_heldScans = s_loadedScans = s_heldZonesGrown = s_heldPiecesAdded = 0;
				s_skippedUnchanged = s_safetyRescans = s_safetyFoundChange = 0;
				// The bake coverage / bake-name / waiting counts are a full scan of every far zone
				// and prefab, only ever read at debug, for a diagnostic line. Gated.
				if (FarBakeSources.Available && EasyBakeLog.DebugOn()) {
					var bakeHits = 0;
					var bakeZones = 0;
					foreach (var bz in Zones.Values) {
						var any = false;
						foreach (var p in bz.Pieces) if (FarBakeSources.IsBake(p.Prefab)) { bakeHits++; any = true; }
						if (any) bakeZones++;
					}
					EasyBakeLog.Debug($"[FarBuildings] baked blueprints (VA_BakeParent): {bakeHits} placement(s) in {bakeZones} zone(s) of the ring, {FarBakeSources.Registered} bake name(s) known, {FarBakeSources.Waiting} waiting on FAP's bake");
				}
			}
		}
		// Waits until no index read is pending, so a write cannot replace the index with a partial
		// one. After a write, the next one comes no sooner than 30 s later.
		if (s_indexDirty && s_indexReadsPending == 0 && Time.unscaledTime >= s_indexWriteAt) {
			s_indexDirty = false;
			s_indexWriteAt = Time.unscaledTime + 30f;
			WriteIndexToCache();
		}
	}
}
}
