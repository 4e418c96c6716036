/*
 * Draws large static prefabs that stand in zones which are not loaded, out to a reach distance,
 * either as indirect instances of the prefab's own meshes or, past a mesh band, as impostor cards.
 * Each frame Update may start or continue a time-budgeted walk over ZDOMan's per-sector object
 * lists; Consider sorts each object by prefab hash (verdicts cached by Judge) and collects Rock
 * records per zone into s_building. FinishCycle splits the triangle and instance budgets
 * nearest-first, swaps s_building into s_zones while keeping the handles of unchanged zones, and
 * pushes impostor cells through SyncImpostors. Between cycles, HandOff shows or hides each zone's
 * instances as zones load, unload or leave reach, and Census logs counters every 30 s.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using BelriNia.EasyBake.Indirect;
using UnityEngine;
using UnityEngine.Rendering;
namespace BelriNia.EasyBake.Far
{
internal static class FarRocks
{
/// <summary>
/// Verdict for one prefab hash, cached in s_kinds for the whole world; when Ok is false, Why holds
/// the reason and the mesh arrays stay null.
/// </summary>
private sealed class Kind
{
public int Hash;
public string Name;
public bool Ok;
public string Why;
/// <summary>
/// Meshes, Submeshes, Mats and Local are parallel arrays with one entry per drawn submesh of each
/// kept part.
/// </summary>
public Mesh[] Meshes;
public int[] Submeshes;
public Material[] Mats;
/// <summary>
/// Each matrix maps a part into the prefab root's space (root worldToLocal times part
/// localToWorld), so Show only has to put the rock's own TRS in front.
/// </summary>
public Matrix4x4[] Local;
public int Layer;
/// <summary>
/// Size of the kept parts' combined bounds, times the largest axis of the root's lossy scale.
/// </summary>
public float LongestSide;
/// <summary>
/// Objects of this kind seen in the current cycle; BeginCycle zeroes it and Census ranks kinds by
/// it.
/// </summary>
public int Instances;
/// <summary>
/// Sum of index count / 3 over every submesh entry.
/// </summary>
public int Tris;
/// <summary>
/// -2 means ImpKindOf has not asked yet; any other value is cached, and negative values are skipped
/// by SyncImpostors.
/// </summary>
public int ImpKind = -2;
public Vector3 PrefabScale = Vector3.one;
/// <summary>
/// True when the prefab has no ZNetView or its ZNetView syncs the initial scale; handed to
/// FarZdo.Scale together with PrefabScale.
/// </summary>
public bool SyncScale = true;
}
/// <summary>
/// Snapshot of one placed object from one walk; Card comes from FarZdo.CardSafe, and only card
/// rocks are offered as impostors.
/// </summary>
private struct Rock
{
public Kind Kind;
public Vector3 Pos;
public Quaternion Rot;
public Vector3 Scale;
public bool Card;
}
/// <summary>
/// All rocks of one 64 m zone, plus the drawing plan FinishCycle chose for it and the indirect
/// handles while shown.
/// </summary>
private sealed class ZoneRocks
{
public Vector2s Zone;
public List<Rock> Rocks = new List<Rock>();
/// <summary>
/// Handles returned by IndirectBatches.Add; they are live exactly while Drawn is true, and the list
/// itself is kept for reuse.
/// </summary>
public List<int> Handles;
public bool Drawn;
/// <summary>
/// Set by FinishCycle when the zone fits no plan; HandOff then never shows it until the next cycle.
/// </summary>
public bool BeyondCap;
public bool Impostor;
/// <summary>
/// In an impostor zone, true when every non-card rock fits the budgets and is drawn as a mesh next
/// to the cards.
/// </summary>
public bool Extra;
public float DistSq;
/// <summary>
/// Size threshold from Far Zone Sync thinning; Show skips rocks whose kind is smaller. 0 keeps them
/// all.
/// </summary>
public float KeepFrom;
}
internal const string Log = "[FarRocks]";
private const string Section = "06 - Far Rocks";
/// <summary>
/// Sector indices form a 512-wide grid offset by 256: index 513 gives x = 513 % 512 - 256 = -255
/// and z = 513 / 512 - 256 = -255.
/// </summary>
private const int SectorWidth = 512, SectorHalf = 256;
/// <summary>
/// Fast frames revisit only the (2 * 4 + 1)^2 = 81 zones around the reference zone.
/// </summary>
private const int NearRing = 4;
private static ConfigEntry<bool> s_enabled;
private static ConfigEntry<float> s_reach, s_minSize, s_budgetMs, s_rescanSeconds;
private static ConfigEntry<int> s_maxInstances;
private static ConfigEntry<float> s_meshBand;
private static ConfigEntry<int> s_maxTris;
/// <summary>
/// Each getter falls back to the bound default before Initialize and clamps to the same range the
/// config entry declares. A band of 0 makes the squared band 0, so a zone counts as inside it only
/// when its centre sits exactly on the reference point.
/// </summary>
private static float MeshBand => s_meshBand == null ? 600f : Mathf.Clamp(s_meshBand.Value, 0f, 5000f);
private static int MaxTris => s_maxTris == null ? 400000 : Mathf.Clamp(s_maxTris.Value, 50000, 4000000);
internal static bool Enabled => s_enabled != null && s_enabled.Value && FarRendering.On;
internal static float Reach => FarReach.For(OwnReach);
internal static float OwnReach => Mathf.Clamp(FarReach.Or(s_reach == null ? 2500f : s_reach.Value), 300f, 5000f);
private static float MinSize => s_minSize == null ? 6f : Mathf.Clamp(s_minSize.Value, 1f, 40f);
private static double BudgetMs => s_budgetMs == null ? 0.5 : Mathf.Clamp(s_budgetMs.Value, 0.1f, 4f);
private static float RescanSeconds => s_rescanSeconds == null ? 60f : Mathf.Clamp(s_rescanSeconds.Value, 10f, 600f);
private static int MaxInstances => s_maxInstances == null ? 60000 : Mathf.Clamp(s_maxInstances.Value, 1000, 400000);
/// <summary>
/// Cells currently held by the impostor engine under ImpOwner, and the print last sent for each;
/// both are keyed as in SyncImpostors.
/// </summary>
private static readonly HashSet<long> s_impCells = new HashSet<long>();
private static readonly Dictionary<long, ulong> s_impPrint = new Dictionary<long, ulong>();

// ------------------------------------------------------------------ data

private static readonly Dictionary<int, Kind> s_kinds = new Dictionary<int, Kind>();
/// <summary>
/// Double buffer: s_zones is what HandOff draws from, s_building fills during a walk, and
/// FinishCycle swaps the two.
/// </summary>
private static Dictionary<Vector2s, ZoneRocks> s_zones = new Dictionary<Vector2s, ZoneRocks>();
private static Dictionary<Vector2s, ZoneRocks> s_building = new Dictionary<Vector2s, ZoneRocks>();
/// <summary>
/// Recycled ZoneRocks; Return never pools a drawn one, so a record with live handles is never
/// handed out again.
/// </summary>
private static readonly Stack<ZoneRocks> s_pool = new Stack<ZoneRocks>();

// ------------------------------------------------------------------ cycle

private static int s_sector, s_pos;
private static bool s_walking;
/// <summary>
/// s_nextCycle is when the next walk may begin; 0 starts one on the first enabled frame.
/// </summary>
private static float s_cycleStart, s_nextCycle, s_lastCycleSec;
private static Vector2s s_refZone;
/// <summary>
/// Walk radius in sectors, Reach / 64 rounded up plus one; a reach of 2500 m gives ceil(39.06) + 1
/// = 41 sectors on each side.
/// </summary>
private static int s_reachZones;
private static Vector3 s_refPos;
private static float s_nextCensus, s_nextSlowCheck;
private static bool s_said, s_saidDown, s_wasActive;

// ------------------------------------------------------------------ census

private static int c_sectorsWalked, c_zdosSeen, c_slices, c_cycles;
private static int c_added, c_removed, c_refusedCap;
private static double c_walkMs, c_worstSlice, c_drawMs;
private static int s_instancesDrawn, s_handles, s_zonesDrawn;
private static int s_zonesParkedLoaded, s_zonesBeyondCap, s_zonesThinned;
private static int s_zonesOverCapSync;
/// <summary>
/// Set after a buffer swap or ReleaseAll; the next fast frame recounts drawn zones from scratch
/// instead of trusting the running counters.
/// </summary>
private static bool s_countsStale;
private static int s_hiddenParts;
private static bool s_saidHidden;
private static int s_impZones, s_impInstances;
private static int c_impSentNew, c_impSentChanged, c_impSentReset, c_impSkipped, c_impCleared, c_impInstancesSent;
private static int s_impPoolGen;
/// <summary>
/// Owner tag on every impostor call, so ReleaseAll can drop all of this class's cells with one
/// ClearOwner.
/// </summary>
private const string ImpOwner = "EBM-FarRocks";
/// <summary>
/// Root-space distance beyond which a part's bounds centre marks it as an interior that Judge
/// leaves out.
/// </summary>
private const float InteriorGap = 1000f;
private static int s_meshTris;
private static int s_extraLeftOut;
private static int s_zonesOverTris;
private static bool s_saidExtra;

// ------------------------------------------------------------------ scratch

private static readonly HashSet<long> s_keep = new HashSet<long>();
private static readonly List<long> s_drop = new List<long>();
private static readonly List<ImpostorInstance> s_arr = new List<ImpostorInstance>();
private static readonly List<Vector2s> s_tmpZones = new List<Vector2s>();
/// <summary>
/// Reflective access to ZDOMan's private per-sector lists; null when the field cannot be bound, and
/// Update then stays idle.
/// </summary>
private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> s_bySector = SafeBySector();
/// <summary>
/// Shared by Walk and Update: Walk reads its slice time before Update restarts the watch for the
/// hand-off step, so the two timings never mix.
/// </summary>
private static readonly Stopwatch s_watch = new Stopwatch();
/// <summary>
/// Takes a pooled record or makes one; a pooled record has every field reset because it may come
/// from any zone.
/// </summary>
private static ZoneRocks Rent(Vector2s zone)
{
if (s_pool.Count == 0) return new ZoneRocks { Zone = zone };
ZoneRocks z = s_pool.Pop();
z.Zone = zone; z.Rocks.Clear(); if (z.Handles != null) z.Handles.Clear();
z.Drawn = false; z.BeyondCap = false; z.Impostor = false; z.Extra = false;
z.DistSq = 0f; z.KeepFrom = 0f;
return z;
}
/// <summary>
/// A drawn record still owns live handles, so it is left out of the pool rather than reused.
/// </summary>
private static void Return(ZoneRocks z)
{
if (z == null || z.Drawn) return;
s_pool.Push(z);
}
/// <summary>
/// Returns null instead of throwing, so a missing field cannot break the static initializer.
/// </summary>
private static AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SafeBySector()
{
try { return AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector"); }
catch { return null; }
}

// ------------------------------------------------------------------ setup

internal static void Initialize(ConfigFile config)
{
// Runs once: a null config or a second call does nothing.
if (config == null || s_enabled != null) return;
s_enabled = EbmConfigMove.Bind(config, "03 - Far Rendering", "Far Rocks", false,
"Draws the large static rocks and landmarks of zones that are not loaded out to " +
"Reach, as instances of the game's own meshes (EBM's indirect path, no shadows), " +
"and as impostors past the mesh band when Far Trees is on. Needs Far Rendering on " +
"and [40 - Shaders] IndirectRenderer.");
s_reach = EbmConfigMove.Bind(config, Section, "Reach (m)", 2500f,
new ConfigDescription("How far far rocks are drawn.", new AcceptableValueRange<float>(300f, 5000f)));
s_minSize = EbmConfigMove.Bind(config, Section, "Min size (m)", 6f,
new ConfigDescription("A static prefab counts as a far rock when its longest side is at least this many metres.",
new AcceptableValueRange<float>(1f, 40f)));
s_budgetMs = EbmConfigMove.Bind(config, Section, "Main thread budget (ms)", 0.5f,
new ConfigDescription("Main-thread time a frame for walking the world's objects.", new AcceptableValueRange<float>(0.1f, 4f)));
s_rescanSeconds = EbmConfigMove.Bind(config, Section, "Rescan seconds", 60f,
new ConfigDescription("How often the world's objects are walked again for new or gone rocks.", new AcceptableValueRange<float>(10f, 600f)));
s_meshBand = EbmConfigMove.Bind(config, Section, "Mesh band (m)", 600f,
new ConfigDescription("1.2.345: inside this distance far rocks are the game's own meshes (under Max triangles); " +
"beyond it they are impostors (EBM's impostor engine, [Far Impostors]). 0 = impostors only.",
new AcceptableValueRange<float>(0f, 5000f)));
s_maxTris = EbmConfigMove.Bind(config, Section, "Max triangles", 400000,
new ConfigDescription("1.2.345: hard cap on far rock mesh triangles drawn a frame (nearest zones first); the " +
"rest wait for the impostor band or are left out, and the census says how many.",
new AcceptableValueRange<int>(50000, 4000000)));
s_maxInstances = EbmConfigMove.Bind(config, Section, "Max instances", 60000,
new ConfigDescription("Cap on far rock instances (about 64 bytes each on the CPU plus EBM's instance slot on " +
"the GPU). The farthest zones are left out first.", new AcceptableValueRange<int>(1000, 400000)));
// Turning the key off releases every shown zone; s_said is cleared so the startup line logs again
// when drawing resumes.
s_enabled.SettingChanged += (_, __) => { if (!Enabled) ReleaseAll("key turned off"); s_said = false; };
// Reacts only while the class's own key is on; otherwise the key handler above has already
// released everything.
FarRendering.Changed += () => { if (s_enabled.Value) { if (!Enabled) ReleaseAll("Far Rendering turned off"); s_said = false; } };
IndirectBatches.ActiveChanged += () => { if (!IndirectBatches.Active) ReleaseAll("indirect path off"); };
// Closing a world drops all zones and cached kind verdicts and stops any walk; s_nextCycle = 0
// lets the next world start a walk at once.
EbmFarWorldEvents.WorldClosed += () => { ReleaseAll("world closed"); s_zones.Clear(); s_building.Clear(); s_kinds.Clear(); s_walking = false; s_nextCycle = 0f; };
FarRunner.Register("FarRocks", Update, null, false);
}

// ------------------------------------------------------------------ frame

private static void Update()
{
// Each guard returns before any work; SayDown logs the reason once, and a frame that gets past
// them clears that latch.
if (!Enabled) return;
if (!FarRunner.Client || ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null) return;
if (s_bySector == null) { SayDown("ZDOMan.m_objectsBySector not found: the world's objects cannot be walked"); return; }
if (!IndirectBatches.Active) { SayDown("EBM's indirect path is off ([40 - Shaders] IndirectRenderer / IndirectCoverage): nothing to draw with"); return; }
s_saidDown = false;
if (!s_said)
{
s_said = true;
EasyBakeLog.Info(Log + " on: static prefabs with a longest side >= " + MinSize.ToString("0") + " m, outside loaded zones, out to " + Reach.ToString("0") + " m, drawn as EBM indirect instances (no shadows); objects walked " + BudgetMs.ToString("0.##") + " ms a frame, again every " + RescanSeconds.ToString("0") + " s; cap " + MaxInstances + " instances");
}
float now = Time.unscaledTime;
Vector3 refPos = ZNet.instance.GetReferencePosition();
s_refZone = ZoneSystem.GetZone(refPos);
s_refPos = refPos;
s_reachZones = Mathf.CeilToInt(Reach / 64f) + 1;
// A new walk begins only after the last one finished and RescanSeconds have passed since it ended.
if (!s_walking && now >= s_nextCycle) BeginCycle(now);
if (s_walking) Walk(refPos);
// Every zone once a second, otherwise only the fixed ring around the reference.
s_watch.Restart();
// Once a second every zone gets a hand-off and the totals are rebuilt; other frames touch only the
// 81-zone ring and adjust totals incrementally, so a zone outside the ring changes state on slow
// frames only.
bool slow = now >= s_nextSlowCheck;
if (slow) s_nextSlowCheck = now + 1f;
if (slow)
{
s_zonesDrawn = 0; s_zonesParkedLoaded = 0;
s_instancesDrawn = 0; s_countsStale = false;
foreach (KeyValuePair<Vector2s, ZoneRocks> e in s_zones) HandOff(e.Value, refPos, true);
}
else
{
for (int dx = -NearRing; dx <= NearRing; dx++)
for (int dz = -NearRing; dz <= NearRing; dz++)
if (s_zones.TryGetValue(new Vector2s(s_refZone.x + dx, s_refZone.y + dz), out ZoneRocks z))
HandOff(z, refPos, false);
if (s_countsStale) RecountDrawn();
}
// Accumulates only the hand-off step, timed from the restart above.
c_drawMs += s_watch.Elapsed.TotalMilliseconds;
Census(now);
}

/// <summary>Zones drawn this frame: own mesh zones plus the impostor-band zones.</summary>
internal static int DrawnZones => s_zonesDrawn + s_impZones;

// ------------------------------------------------------------------ inventory

private static void RecountDrawn()
{
// Counts drawn zones and their full rock count, which includes rocks Show skipped for KeepFrom or
// as cards.
s_zonesDrawn = 0; s_instancesDrawn = 0; s_countsStale = false;
foreach (KeyValuePair<Vector2s, ZoneRocks> e in s_zones)
if (e.Value.Drawn) { s_zonesDrawn++; s_instancesDrawn += e.Value.Rocks.Count; }
}

/// <summary>
/// Shows or hides one zone for the current reference position; with recount set, the caller has
/// zeroed the totals and each zone adds itself, otherwise only a change of Drawn moves them.
/// </summary>
private static void HandOff(ZoneRocks z, Vector3 refPos, bool recount)
{
// Ring is the Chebyshev distance in zones from the reference zone.
int ring = Mathf.Max(Mathf.Abs(z.Zone.x - s_refZone.x), Mathf.Abs(z.Zone.y - s_refZone.y));
// When ImpostorHandOff.Live, it decides whether the zone's live content stands; otherwise a loaded
// zone or any zone within one ring counts as loaded.
bool loaded = ImpostorHandOff.Live ? ImpostorHandOff.Stands(z.Zone, 255) : ZoneSystem.instance.IsZoneLoaded(z.Zone) || ring <= 1;
// Distance is taken from the zone centre: zone (3, -2) with the reference at the origin gives dx =
// 224, dz = -96, DistSq = 59392, about 244 m.
float dx = z.Zone.x * 64f + 32f - refPos.x, dz = z.Zone.y * 64f + 32f - refPos.z;
z.DistSq = dx * dx + dz * dz;
// Drawn only when unloaded, in reach, not beyond the caps, not a pure impostor zone (one with
// Extra still draws its non-card rocks), and covered by FarGroundCover.
bool want = !loaded && z.DistSq <= Reach * Reach && !z.BeyondCap && (!z.Impostor || z.Extra) && FarGroundCover.Covered(z.Zone);
bool was = z.Drawn;
if (want && !z.Drawn) Show(z); else if (!want && z.Drawn) Hide(z);
if (recount)
{
if (z.Drawn) { s_zonesDrawn++; s_instancesDrawn += z.Rocks.Count; }
else if (loaded) s_zonesParkedLoaded++;
return;
}
if (z.Drawn == was) return;
int sign = z.Drawn ? 1 : -1;
s_zonesDrawn += sign; s_instancesDrawn += sign * z.Rocks.Count;
}

// ------------------------------------------------------------------ walk

private static void BeginCycle(float now)
{
// Returns any leftover records to the pool and zeroes the per-kind counts so the new walk counts
// from scratch.
foreach (ZoneRocks z in s_building.Values) Return(z);
s_building.Clear();
foreach (Kind k in s_kinds.Values) k.Instances = 0;
s_sector = 0; s_pos = 0; s_walking = true; s_cycleStart = now;
}

private static void Walk(Vector3 refPos)
{
// The lists are fetched each slice; if they are gone the walk stops without FinishCycle, so the
// shown set stays as it was and a new walk may start on a later frame.
List<ZDO>[] all = s_bySector.Invoke(ZDOMan.instance);
if (all == null) { s_walking = false; return; }
s_watch.Restart();
// Budget in stopwatch ticks: 0.5 ms at a frequency of 10,000,000 ticks per second gives 5000
// ticks.
long budget = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);
int total = all.Length, n = 0;
bool done = true;
while (s_sector < total)
{
int sx = s_sector % SectorWidth - SectorHalf;
int sz = s_sector / SectorWidth - SectorHalf;
// Sectors outside the square of s_reachZones around the reference are skipped without reading
// their lists; the square is re-centred each slice as the reference moves.
if (Mathf.Abs(sx - s_refZone.x) > s_reachZones || Mathf.Abs(sz - s_refZone.y) > s_reachZones)
{
s_sector++; s_pos = 0;
continue;
}
List<ZDO> list = all[s_sector];
bool stop = false;
if (list != null)
while (s_pos < list.Count)
{
ZDO zdo = list[s_pos++];
n++; c_zdosSeen++;
if (zdo != null && zdo.IsValid()) Consider(zdo, new Vector2s(sx, sz));
// Time is checked only every 64 objects, so a slice can run up to 63 objects past the budget;
// s_pos already points at the next object, so the walk resumes there next frame.
if ((n & 63) == 0 && s_watch.ElapsedTicks >= budget) { stop = true; break; }
}
if (stop) { done = false; break; }
s_sector++; s_pos = 0; c_sectorsWalked++;
// Between sectors the check also fires only when the object count is a multiple of 64.
if ((n & 63) == 0 && s_watch.ElapsedTicks >= budget) { done = false; break; }
}
// FinishCycle runs only in the slice that passes the last sector.
if (done) FinishCycle();
double ms = s_watch.Elapsed.TotalMilliseconds;
c_slices++; c_walkMs += ms;
if (ms > c_worstSlice) c_worstSlice = ms;
}

private static void Consider(ZDO zdo, Vector2s sector)
{
// Judge runs once per prefab hash; refusals are cached too, so a refused kind costs one lookup per
// object afterwards.
int hash = zdo.GetPrefab();
if (!s_kinds.TryGetValue(hash, out Kind k)) { k = Judge(hash); s_kinds[hash] = k; }
if (!k.Ok) return;
k.Instances++;
if (!s_building.TryGetValue(sector, out ZoneRocks z))
{
z = Rent(sector);
s_building[sector] = z;
}
// The zone key is the sector coordinate from Walk, which HandOff and FinishCycle treat as a 64 m
// zone.
Vector3 scale = FarZdo.Scale(zdo, k.PrefabScale, k.SyncScale);
Quaternion rot = zdo.GetRotation();
z.Rocks.Add(new Rock { Kind = k, Pos = zdo.GetPosition(), Rot = rot, Scale = scale, Card = FarZdo.CardSafe(scale, rot) });
}

/// <summary>
/// Splits the instance cap and the triangle cap over the finished walk's zones, nearest ring first,
/// then installs the result as the shown set.
/// </summary>
private static void FinishCycle()
{
s_walking = false;
s_lastCycleSec = Time.unscaledTime - s_cycleStart;
c_cycles++;
s_nextCycle = Time.unscaledTime + RescanSeconds;
// Nearest zone first: the instance cap thins the far edge, never the close loads.
s_tmpZones.Clear();
s_tmpZones.AddRange(s_building.Keys);
s_tmpZones.Sort((a, b) => RingOf(a).CompareTo(RingOf(b)));
// cap and triCap are remaining budgets that each zone below draws from in ring order.
int cap = MaxInstances;
s_zonesBeyondCap = 0;
s_zonesThinned = 0;
s_zonesOverCapSync = 0;
int triCap = MaxTris;
s_meshTris = 0;
s_zonesOverTris = 0;
s_extraLeftOut = 0;
bool impostors = ImpostorEngine.Enabled && FarRunner.Client;
float band = MeshBand * MeshBand;
foreach (Vector2s zone in s_tmpZones)
{
ZoneRocks z = s_building[zone];
z.KeepFrom = 0f;
float dx = z.Zone.x * 64f + 32f - s_refPos.x, dz = z.Zone.y * 64f + 32f - s_refPos.z;
float near = dx * dx + dz * dz;
int tris = 0;
foreach (Rock r in z.Rocks) tris += r.Kind.Tris;
// A mesh zone must sit inside the band and fit both remaining budgets: with 400,000 triangles
// left, a zone of 120 rocks at 2000 triangles each takes 240,000 and leaves 160,000, so the next
// zone of that size no longer fits.
if (near <= band && tris <= triCap && cap >= z.Rocks.Count)
{
triCap -= tris;
s_meshTris += tris;
cap -= z.Rocks.Count;
continue;
}
// Applies to every zone that missed the mesh plan, near ones included, whenever the impostor
// engine is on.
if (impostors)
{
// The impostor band takes the zone's card rocks; the non-card ones stay true geometry while
// the budget holds, else they are left out.
z.Impostor = true;
int extraTris = 0, extraN = 0;
foreach (Rock r in z.Rocks) if (!r.Card) { extraTris += r.Kind.Tris; extraN++; }
// Non-card rocks are kept all together or not at all; a partial fit leaves them all out and counts
// them.
if (extraN > 0 && extraTris <= triCap && cap >= extraN)
{
z.Extra = true;
triCap -= extraTris; s_meshTris += extraTris; cap -= extraN;
}
else if (extraN > 0) s_extraLeftOut += extraN;
continue;
}
if (FarZoneSet.On)
{
// Far Zone Sync: thin the small rocks until the zone fits, the big landmarks stay.
int steps = 0, n = z.Rocks.Count;
// Each step doubles the size floor: with a minimum size of 6 m the floors are 12, 24 and 48 m,
// after which the zone is drawn even if still over.
while (steps < 3 && (tris > triCap || cap < n))
{
steps++;
float minSize = MinSize * (1 << steps);
tris = 0; n = 0;
foreach (Rock r in z.Rocks) if (r.Kind.LongestSide >= minSize) { tris += r.Kind.Tris; n++; }
}
z.KeepFrom = steps > 0 ? MinSize * (1 << steps) : 0f;
if (tris > triCap || cap < n) s_zonesOverCapSync++;
s_zonesThinned += steps > 0 ? 1 : 0;
// Budgets are clamped at zero so a zone still over the cap cannot drive them negative.
triCap -= System.Math.Min(triCap, tris);
s_meshTris += tris;
cap -= System.Math.Min(cap, n);
continue;
}
// Reached only with impostors off and Far Zone Sync off: the zone is skipped for this cycle, even
// outside the band when budget remains.
z.BeyondCap = true;
s_zonesBeyondCap++;
if (near <= band) s_zonesOverTris++;
}
// Both notices fire once per session; their latches are never reset.
if (s_hiddenParts > 0 && !s_saidHidden)
{
s_saidHidden = true;
EasyBakeLog.Info(Log + " far rocks: " + s_hiddenParts + " prefab part(s) left out (inactive / disabled in the prefab; the far copy shows what the live object shows, 1.2.530; once per session)");
}
if (s_extraLeftOut > 0 && !s_saidExtra)
{
s_saidExtra = true;
EasyBakeLog.Info(Log + " " + s_extraLeftOut + " far rock instance(s) not drawn far: non-uniform / tilted, over the mesh budget (Max triangles " + MaxTris.ToString("N0") + "; never drawn as a wrong card, 1.2.529; once per session)");
}
// Rebuilds swap the building sets; a zone whose rocks came out identical keeps its handles.
foreach (KeyValuePair<Vector2s, ZoneRocks> e in s_zones)
{
if (s_building.TryGetValue(e.Key, out ZoneRocks now) && Same(e.Value, now))
{
List<int> hand = now.Handles; now.Handles = e.Value.Handles; now.Drawn = e.Value.Drawn;
e.Value.Handles = hand; e.Value.Drawn = false;
}
else if (e.Value.Drawn) Hide(e.Value);
}
// The old dictionary, emptied, becomes the next building buffer.
Dictionary<Vector2s, ZoneRocks> old = s_zones;
foreach (ZoneRocks z in old.Values) Return(z);
old.Clear();
s_zones = s_building;
s_building = old;
s_countsStale = true;
// Runs after the swap so the impostor cells follow the new shown set.
SyncImpostors();
}

// ------------------------------------------------------------------ impostor band

/// <summary>Every impostor-band zone offers its card rocks as impostors; only new or changed zones
/// are sent. Zones that left the band are cleared.</summary>
private static void SyncImpostors()
{
HashSet<long> keep = s_keep;
keep.Clear();
s_impZones = 0; s_impInstances = 0;
List<ImpostorInstance> arr = s_arr;
// A changed pool generation means the engine dropped everything sent, so both maps are emptied and
// each impostor zone is sent again.
bool fresh = s_impPoolGen != ImpostorPool.Generation;
if (fresh)
{
// The engine's pool was rebuilt: the cells and prints we sent are gone there, so every zone goes again.
s_impPrint.Clear();
s_impCells.Clear();
s_impPoolGen = ImpostorPool.Generation;
}
foreach (ZoneRocks z in s_zones.Values)
{
if (!z.Impostor) continue;
arr.Clear();
foreach (Rock r in z.Rocks)
{
if (!r.Card) continue;
// Kinds whose impostor could not be registered are left out of the cell.
int kind = ImpKindOf(r.Kind);
if (kind < 0) continue;
Vector3 euler = r.Rot.eulerAngles;
// The impostor takes one uniform scale, the largest of the three axes.
float s = Mathf.Max(r.Scale.x, Mathf.Max(r.Scale.y, r.Scale.z));
// A leaning card keeps its lean (TiltX/TiltZ).
arr.Add(new ImpostorInstance(r.Pos, s, euler.y * Mathf.Deg2Rad, kind, Mathf.DeltaAngle(0f, euler.x) * Mathf.Deg2Rad, Mathf.DeltaAngle(0f, euler.z) * Mathf.Deg2Rad));
}
// Packs x into the high 32 bits and y into the low 32; the uint cast keeps a negative y from
// sign-extending over x, so zone (1, -1) becomes 0x00000001_FFFFFFFF.
long cell = ((long)z.Zone.x << 32) | (uint)z.Zone.y;
keep.Add(cell);
// A zone with no card rocks left still counts as kept, but any cell sent for it earlier is
// cleared.
if (arr.Count == 0)
{
if (s_impCells.Remove(cell))
{
ImpostorEngine.ClearCell(ImpOwner, cell);
c_impCleared++;
}
s_impPrint.Remove(cell);
continue;
}
s_impZones++;
s_impInstances += arr.Count;
// Send a zone when it is new or its rocks changed, skip it when the print still matches.
ulong printOut = PrintOf(arr);
bool had = s_impCells.Contains(cell);
// Skipped only when the cell is held and its last print matches.
if (had && s_impPrint.TryGetValue(cell, out ulong prev) && prev == printOut) { c_impSkipped++; continue; }
if (!had) { if (fresh) c_impSentReset++; else c_impSentNew++; }
else c_impSentChanged++;
// The bounds are 64 m square and 2000 m tall.
Bounds b = new Bounds(new Vector3(z.Zone.x * 64f, 0f, z.Zone.y * 64f), new Vector3(64f, 2000f, 64f));
ImpostorEngine.SetCell(ImpOwner, cell, b, arr.ToArray());
s_impCells.Add(cell);
s_impPrint[cell] = printOut;
c_impInstancesSent += arr.Count;
}
List<long> drop = s_drop;
drop.Clear();
// Stale cells are gathered first because removing from s_impCells while enumerating it would
// throw.
foreach (long cell in s_impCells) if (!keep.Contains(cell)) drop.Add(cell);
foreach (long cell in drop)
{
s_impCells.Remove(cell);
s_impPrint.Remove(cell);
ImpostorEngine.ClearCell(ImpOwner, cell);
c_impCleared++;
}
}

/// <summary>The cell's own print (FNV-1a over the zone's impostor instances): sending a cell
/// again is skipped when the print is the one sent last.</summary>
private static ulong PrintOf(List<ImpostorInstance> arr)
{
// The hash covers the count and, in list order, every field of each instance, so the same rocks in
// another order give another print.
ulong h = 14695981039346656037UL;
h = Mix(h, arr.Count);
for (int i = 0; i < arr.Count; i++)
{
ImpostorInstance b = arr[i];
h = MixF(h, b.Position.x);
h = MixF(h, b.Position.y);
h = MixF(h, b.Position.z);
h = MixF(h, b.Scale);
h = MixF(h, b.Yaw);
h = Mix(h, b.Kind);
h = MixF(h, b.TiltX);
h = MixF(h, b.TiltZ);
}
return h;
}
/// <summary>
/// Multiplication wraps modulo 2^64 because C# arithmetic is unchecked by default.
/// </summary>
private static ulong Mix(ulong h, int v) { return (h ^ (uint)v) * 1099511628211UL; }
// The bit pattern of a float (no BitConverter.SingleToInt32Bits on .NET Framework).
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
private struct FloatBits
{
[System.Runtime.InteropServices.FieldOffset(0)] public float F;
[System.Runtime.InteropServices.FieldOffset(0)] public int I;
}
/// <summary>
/// Hashing raw bits means +0 and -0, or NaNs with different payloads, give different prints.
/// </summary>
private static ulong MixF(ulong h, float f) { FloatBits b = default; b.F = f; return Mix(h, b.I); }

/// <summary>The kind's indirect impostor (registered once, owner-claimed).</summary>
private static int ImpKindOf(Kind k)
{
// The result is cached on the kind whether or not registration succeeded, so the engine is asked
// at most once per kind.
if (k.ImpKind != -2) return k.ImpKind;
GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(k.Hash) : null;
k.ImpKind = prefab != null ? ImpostorEngine.RegisterKind(ImpOwner, prefab, KindOptions.Default) : -1;
return k.ImpKind;
}

/// <summary>
/// Chebyshev distance in zones, used to sort zones nearest first.
/// </summary>
private static int RingOf(Vector2s z) { return System.Math.Max(System.Math.Abs(z.x - s_refZone.x), System.Math.Abs(z.y - s_refZone.y)); }

/// <summary>
/// Order-sensitive comparison that relies on the walk visiting objects in the same order; a change
/// of KeepFrom or of the impostor plan also counts as different, forcing a redraw.
/// </summary>
private static bool Same(ZoneRocks a, ZoneRocks b)
{
if (a.Rocks.Count != b.Rocks.Count || a.KeepFrom != b.KeepFrom) return false;
if (a.Impostor != b.Impostor || a.Extra != b.Extra) return false;
for (int i = 0; i < a.Rocks.Count; i++)
{
Rock x = a.Rocks[i], y = b.Rocks[i];
if (x.Kind != y.Kind || x.Pos != y.Pos || x.Rot != y.Rot || x.Scale != y.Scale) return false;
}
return true;
}

// ------------------------------------------------------------------ whitelist

private static bool ShownLive(MeshRenderer mr, Transform root)
{
// A part counts when it is active in the prefab hierarchy and its renderer is enabled, or disabled
// only because coverage hid it.
return mr != null && FarBuildingSources.ActiveInPrefab(mr.transform, root)
&& (mr.enabled || Indirect.Coverage.CoveredObject.HiddenByCoverage(mr));
}

/// <summary>
/// Builds the verdict for one prefab: the first matching refusal sets Why and returns; otherwise
/// the kept parts' meshes, materials and root-space matrices are collected and the kind is sized
/// and counted.
/// </summary>
private static Kind Judge(int hash)
{
Kind k = new Kind { Hash = hash };
try
{
GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
if (prefab == null) { k.Why = "no prefab on this client"; return k; }
k.Name = prefab.name;
k.PrefabScale = prefab.transform.localScale;
ZNetView zv = prefab.GetComponent<ZNetView>();
k.SyncScale = zv == null || zv.m_syncInitialScale;
if (zv != null && zv.m_distant) { k.Why = "vanilla draws it far itself (Distant)"; return k; }
if (prefab.GetComponent<Rigidbody>() != null || prefab.GetComponent<ZSyncTransform>() != null) { k.Why = "moves"; return k; }
if (prefab.GetComponent<Character>() != null) { k.Why = "a creature"; return k; }
if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null) { k.Why = "a tree"; return k; }
if (prefab.GetComponent<Pickable>() != null) { k.Why = "pickable"; return k; }
if (prefab.GetComponent<WearNTear>() != null || prefab.GetComponent<Piece>() != null) { k.Why = "a building piece (far buildings draw it)"; return k; }
List<MeshRenderer> picked = new List<MeshRenderer>();
// Prefers the last LOD's renderers; only when that yields no shown part does it fall back to every
// MeshRenderer, inactive ones included.
LODGroup group = prefab.GetComponentInChildren<LODGroup>();
int hidden = 0;
if (group != null)
{
LOD[] lods = group.GetLODs();
if (lods.Length > 0)
foreach (Renderer r in lods[lods.Length - 1].renderers)
if (r is MeshRenderer mr)
{
if (ShownLive(mr, prefab.transform)) picked.Add(mr);
else hidden++;
}
}
if (picked.Count == 0)
foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
{
if (ShownLive(mr, prefab.transform)) picked.Add(mr);
else hidden++;
}
if (hidden > 0) { s_hiddenParts += hidden; EasyBakeLog.Debug(Log + " '" + k.Name + "': " + hidden + " hidden part(s) (inactive / disabled in the prefab) left out (1.2.530)"); }
List<Mesh> meshes = new List<Mesh>();
List<int> subs = new List<int>();
List<Material> mats = new List<Material>();
List<Matrix4x4> local = new List<Matrix4x4>();
Bounds? bounds = null;
Transform root = prefab.transform;
int far = 0;
foreach (MeshRenderer mr in picked)
{
MeshFilter mf = mr.GetComponent<MeshFilter>();
Mesh mesh = mf != null ? mf.sharedMesh : null;
if (mesh == null) continue;
Material[] sm = mr.sharedMaterials;
if (sm == null) continue;
Matrix4x4 l = root.worldToLocalMatrix * mr.transform.localToWorldMatrix;
Bounds b = mesh.bounds;
// The extents go through the part matrix and are made positive again, since rotation or mirroring
// can flip their signs.
Vector3 center = l.MultiplyPoint3x4(b.center), extents = l.MultiplyVector(b.extents);
extents = new Vector3(Mathf.Abs(extents.x), Mathf.Abs(extents.y), Mathf.Abs(extents.z));
// Parts far from the root are an interior and are left out.
if (center.magnitude > InteriorGap)
{
far++;
continue;
}
Bounds part = new Bounds(center, extents * 2f);
if (!bounds.HasValue) bounds = part;
else { Bounds grown = bounds.Value; grown.Encapsulate(part); bounds = grown; }
for (int s = 0; s < mesh.subMeshCount && s < sm.Length; s++)
{
if (sm[s] == null) continue;
// One submesh material without an instanced variant refuses the whole kind.
if (!IndirectBatches.Accepts(sm[s])) { k.Why = "no EBM instanced variant for '" + sm[s].shader?.name + "'"; return k; }
meshes.Add(mesh);
subs.Add(s);
mats.Add(sm[s]);
local.Add(l);
}
}
if (meshes.Count == 0) { k.Why = far > 0 ? "no static mesh near its root (" + far + " part(s) over " + InteriorGap.ToString("0") + " m away: an interior)" : "no static mesh"; return k; }
Vector3 size = bounds.Value.size;
k.LongestSide = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * Mathf.Max(root.lossyScale.x, Mathf.Max(root.lossyScale.y, root.lossyScale.z));
if (k.LongestSide < MinSize) { k.Why = "too small (" + k.LongestSide.ToString("0.0") + " m)"; return k; }
int tris = 0;
// Triangles are index count / 3: 3000 indices give 1000 triangles.
for (int i = 0; i < meshes.Count; i++) tris += (int)(meshes[i].GetIndexCount(subs[i]) / 3);
k.Tris = tris;
k.Meshes = meshes.ToArray(); k.Submeshes = subs.ToArray(); k.Mats = mats.ToArray(); k.Local = local.ToArray(); k.Layer = prefab.layer;
k.Ok = true;
EasyBakeLog.Debug(Log + " '" + k.Name + "' qualifies: longest side " + k.LongestSide.ToString("0.0") + " m, " + k.Meshes.Length + " part(s)" + (far > 0 ? "; " + far + " part(s) over " + InteriorGap.ToString("0") + " m from the root left out (an interior)" : ""));
}
catch (System.Exception e) { k.Why = "judge failed: " + e.Message; }
return k;
}

// ------------------------------------------------------------------ handles

private static void Show(ZoneRocks z)
{
// Each drawn submesh of each shown rock becomes one handle.
if (z.Handles == null) z.Handles = new List<int>(z.Rocks.Count * 2);
z.Handles.Clear();
IndirectLodRange range = new IndirectLodRange { StartHeight = float.MaxValue, EndHeight = 0f, Last = true };
foreach (Rock r in z.Rocks)
{
// Rocks below the thinning floor and, in impostor zones, card rocks are left to other paths.
if (r.Kind.LongestSide < z.KeepFrom) continue;
if (z.Impostor && r.Card) continue;
Matrix4x4 m = Matrix4x4.TRS(r.Pos, r.Rot, r.Scale);
for (int i = 0; i < r.Kind.Meshes.Length; i++)
{
Matrix4x4 world = m * r.Kind.Local[i];
int h = IndirectBatches.Add(r.Kind.Meshes[i], r.Kind.Submeshes[i], r.Kind.Mats[i], world, ShadowCastingMode.Off, r.Kind.Layer, range);
// A negative handle is a refusal by the indirect path; it is counted, and the zone still counts as
// drawn with the handles it got.
if (h >= 0) { z.Handles.Add(h); c_added++; } else c_refusedCap++;
}
}
z.Drawn = true;
s_handles += z.Handles.Count;
}

/// <summary>
/// Frees every handle and clears the list but keeps it for the next Show.
/// </summary>
private static void Hide(ZoneRocks z)
{
if (z.Handles != null)
{
foreach (int h in z.Handles) { IndirectBatches.Remove(h); c_removed++; }
s_handles -= z.Handles.Count;
z.Handles.Clear();
}
z.Drawn = false;
}

/// <summary>
/// Hides shown zones but keeps their data, so HandOff can show them again once drawing is back;
/// counts turn stale for the next fast frame.
/// </summary>
private static void ReleaseAll(string why)
{
int had = 0;
foreach (ZoneRocks z in s_zones.Values)
if (z.Drawn) { Hide(z); had++; }
s_handles = 0;
s_countsStale = true;
if (s_impCells.Count > 0) { ImpostorEngine.ClearOwner(ImpOwner); s_impCells.Clear(); }
s_impPrint.Clear();
if (had > 0) EasyBakeLog.Info(Log + " " + had + " zone(s) of far rocks released (" + why + ")");
}

private static void SayDown(string why)
{
// Logs at most once until a frame gets past all of Update's guards.
if (!s_saidDown) { s_saidDown = true; EasyBakeLog.Info("[FarRocks] on but idle: " + why); }
}

private static void Census(float now)
{
// The first call only schedules the next census; every call past its time resets the counters,
// whether or not debug logging printed them.
if (now < s_nextCensus) return;
if (s_nextCensus > 0f && EasyBakeLog.DebugOn())
{
int ok = 0, no = 0, count = 0;
List<Kind> list = new List<Kind>();
Dictionary<string, int> why = new Dictionary<string, int>();
foreach (Kind k in s_kinds.Values)
{
if (k.Ok) { ok++; list.Add(k); }
else
{
no++;
string w = k.Why ?? "?";
// Reasons carrying a size or shader name are folded into one bucket each so they count together.
if (w.StartsWith("too small", System.StringComparison.Ordinal)) w = "too small";
else if (w.StartsWith("no EBM instanced variant", System.StringComparison.Ordinal)) w = "no EBM instanced shader";
why[w] = why.TryGetValue(w, out int c) ? c + 1 : 1;
}
}
foreach (ZoneRocks z in s_zones.Values) count += z.Rocks.Count;
list.Sort((a, b) => b.Instances.CompareTo(a.Instances));
System.Text.StringBuilder sb = new System.Text.StringBuilder();
for (int i = 0; i < list.Count && i < 8; i++)
{
if (i > 0) sb.Append(", ");
sb.Append(list[i].Name).Append(' ').Append(list[i].Instances).Append(" (").Append(list[i].LongestSide.ToString("0")).Append(" m)");
}
// Rough CPU memory: 64 bytes per known rock plus 8 per handle.
long bytes = count * 64L + s_handles * 8L;
int sent = c_impSentNew + c_impSentChanged + c_impSentReset;
EasyBakeLog.Debug(Log + " impostor cells last 30 s: sent " + sent + " zone(s) / " + c_impInstancesSent + " instance(s) (new to the band " + c_impSentNew + ", rocks changed " + c_impSentChanged + ", engine reset " + c_impSentReset + "), skipped " + c_impSkipped + " unchanged, cleared " + c_impCleared + "; held now " + s_impCells.Count + " zone(s); non-card rocks (stretched / tilted, 1.2.529) left out over the budget " + s_extraLeftOut);
EasyBakeLog.Debug(Log + " last 30 s: " + s_zones.Count + " zone(s) with far rocks in reach (" + count + " rock(s) known), drawn " + s_zonesDrawn + " zone(s) / " + s_instancesDrawn + " instance(s) / " + s_handles + " handle(s), parked (zone loaded) " + s_zonesParkedLoaded + ", beyond the " + MaxInstances + " cap " + s_zonesBeyondCap + " zone(s); mesh band " + MeshBand.ToString("0") + " m: " + s_meshTris.ToString("N0") + " tri(s) of " + MaxTris.ToString("N0") + " (" + s_zonesOverTris + " zone(s) over the triangle cap" + (FarZoneSet.On ? "; Far Zone Sync: " + s_zonesThinned + " zone(s) thinned by rock size, " + s_zonesOverCapSync + " still over the cap (drawn, never dropped)" : "") + "); impostor band: " + s_impZones + " zone(s) / " + s_impInstances + " rock(s) in EBM's impostor engine" + (ImpostorEngine.Enabled ? "" : " (off: [03 - Far Rendering] Far Rendering or Far Trees is off)") + "; kinds " + ok + " qualify / " + no + " refused (" + RefusalText(why) + "); top: " + (list.Count > 0 ? sb.ToString() : "none")
+ "; walk: " + c_cycles + " cycle(s) (last " + s_lastCycleSec.ToString("0.0") + " s" + (s_walking ? ", one running" : "") + "), " + c_sectorsWalked + " sector(s) / " + c_zdosSeen + " object(s) in " + c_slices + " slice(s), " + c_walkMs.ToString("0.0") + " ms (worst slice " + c_worstSlice.ToString("0.00") + ")"
+ "; hand-off " + c_added + " added / " + c_removed + " removed, " + c_refusedCap + " refused by the indirect path; frame step " + c_drawMs.ToString("0.0") + " ms; RAM ~" + (bytes / 1024) + " KB CPU + EBM's GPU slots");
}
s_nextCensus = now + 30f;
c_cycles = c_slices = c_zdosSeen = c_sectorsWalked = c_added = c_removed = c_refusedCap = 0;
c_impSentNew = c_impSentChanged = c_impSentReset = c_impSkipped = c_impCleared = c_impInstancesSent = 0;
c_walkMs = c_worstSlice = c_drawMs = 0;
}

/// <summary>
/// Lists the six most common refusal reasons with their counts, largest first.
/// </summary>
private static string RefusalText(Dictionary<string, int> why)
{
if (why.Count == 0) return "none";
List<KeyValuePair<string, int>> two = new List<KeyValuePair<string, int>>(why);
two.Sort((a, b) => b.Value.CompareTo(a.Value));
System.Text.StringBuilder sb = new System.Text.StringBuilder();
for (int i = 0; i < two.Count && i < 6; i++)
{
if (i > 0) sb.Append(", ");
sb.Append(two[i].Key).Append(' ').Append(two[i].Value);
}
return sb.ToString();
}

/// <summary>
/// One-line summary of the shown set and the number of judged kinds.
/// </summary>
internal static string Status()
{
if (!Enabled) return "far rocks off";
return "far rocks: " + s_zones.Count + " zone(s), " + s_instancesDrawn + " instance(s) drawn, " + s_handles + " handle(s), " + s_kinds.Count + " kind(s) judged";
}
}
}
