/*
 * Files covered objects with a finite, positive reach into a grid of 64 m cells on the XZ plane,
 * keyed by the point they reach from. Each Tick first reacts to the two config toggles and may log
 * a census. It then starts a pass over a snapshot of the cells when the camera has moved more than
 * 8 m, the LOD factor has shifted by more than 2 %, or a toggle asked for one. A pass resumes
 * across calls, capped by a shared budget of cell visits and object checks and by about 1 ms.
 * Cells whose reach envelope shows every object already correct are skipped. Each remaining object
 * is parked or unparked with hysteresis, and NoteParked keeps the global totals and per-cell
 * parked counts that the skip test relies on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BelriNia.EasyBake.Indirect.Coverage;

/// <summary>
/// Park covered objects the camera is past the last LOD level of, judged by where the camera
/// is right now. Objects are filed in 64 m cells by the point they reach from, and a pass over
/// the cells runs whenever the camera moves or the LOD factor changes, capped per frame by a
/// check budget and about 1 ms.
/// </summary>
internal static class CoverageReach
{
    /// <summary>
    /// Edge of a square cell in metres. RunPass pads with a literal 32, which is half of this, so
    /// the two must change together.
    /// </summary>
    private const float CellSize = 64f;
    /// <summary>
    /// A new pass needs more than 8 m of camera movement. The same 8 m is also added as a fixed
    /// margin to the park and unpark distances.
    /// </summary>
    private const float MoveSlack = 8f;
    /// <summary>
    /// The park and unpark thresholds differ, so an object between them keeps its state. For
    /// example, with ReachUnits 100 and factor 1, an object parks beyond 123 m and unparks under
    /// 113 m.
    /// </summary>
    private const float ParkFactor = 1.15f;
    private const float UnparkFactor = 1.05f;
    /// <summary>
    /// The change is relative. With a last factor of 1.732, a new pass needs a difference above
    /// about 0.035.
    /// </summary>
    private const float FactorChange = 0.02f;
    /// <summary>
    /// Each cell visit and each object judgement costs one unit of this budget.
    /// </summary>
    private const int MaxChecksPerFrame = 3000;

    /// <summary>
    /// The bounds of ReachUnits and the parked count let a pass settle a whole cell without
    /// visiting its objects. Dirty marks bounds and a count that only Recompute can shrink or
    /// correct after a removal.
    /// </summary>
    private sealed class Cell
    {
        public readonly HashSet<CoveredObject> Objects = new();
        public float MinUnits = float.MaxValue;
        public float MaxUnits;
        public bool Dirty;
        public int Parked;
        public float CX, CZ;
    }

    /// <summary>
    /// Keyed by KeyOf. Unfile removes a cell once its last object leaves.
    /// </summary>
    private static readonly Dictionary<long, Cell> s_cells = new();
    /// <summary>
    /// A copy of the cells taken at pass start, so adding or removing cells during a pass spread
    /// over several frames cannot break the walk. Removed cells are still visited but are skipped
    /// because they are empty.
    /// </summary>
    private static readonly List<Cell> s_passCells = new();
    private static readonly List<CoveredObject> s_passObjects = new();
    /// <summary>
    /// -1 means no pass is running. Otherwise it is the index of the next cell to visit in
    /// s_passCells.
    /// </summary>
    private static int s_passCell = -1;
    private static int s_passObject;
    /// <summary>
    /// Fixed at pass start and used for the cell envelope tests. Judge itself measures from the
    /// live camera position.
    /// </summary>
    private static Vector3 s_passCam;
    private static float s_passFactor;
    /// <summary>
    /// Starts far away and the factor starts at -1, so the first Tick always counts as moved and
    /// changed.
    /// </summary>
    private static Vector3 s_lastPassCam = new(float.MaxValue, 0, 0);
    private static float s_lastFactor = -1f;
    /// <summary>
    /// The previous toggle states, compared each Tick so that work runs only on an edge.
    /// </summary>
    private static bool s_wasOn;
    private static bool s_dirty;
    private static bool s_saidFirst;
    private static bool s_wasLevels;

    /// <summary>
    /// Parked and ParkedSlots are running totals kept by NoteParked and zeroed by Clear. The rest
    /// are lifetime tallies shown in the census.
    /// </summary>
    internal static int Parked, ParkedSlots, ParksDone, UnparksDone, UnparkFailed, Passes, TimeCapped;

    internal static bool On =>
        BelriNiaPlugin.IndirectCoverageReach is { Value: true };

    internal static bool LevelsOn =>
        BelriNiaPlugin.IndirectCoverageLodLevels is { Value: true };

    /// <summary>
    /// Floor-divides x and z by 64, then packs x into the high 32 bits and z into the low 32. z is
    /// masked so that a negative value does not sign-extend over x. For example, (100, y, -10)
    /// gives x 1 and z -1, which packs to 0x1_FFFFFFFF.
    /// </summary>
    internal static long KeyOf(Vector3 p)
    {
        long x = Mathf.FloorToInt(p.x / CellSize);
        long z = Mathf.FloorToInt(p.z / CellSize);
        return (x << 32) ^ (z & 0xFFFFFFFF);
    }

    /// <summary>
    /// Multiplying ReachUnits by this gives a distance in metres. With fov 60 and lodBias 2, tan
    /// 30° is 0.577, so the factor is 2 / 1.155 = 1.732. Clamping fov to at least 1° keeps the
    /// tangent away from zero.
    /// </summary>
    internal static float Factor(Camera cam)
    {
        // lodBias over twice the tangent of half the vertical field of view.
        float fov = Mathf.Max(1f, cam.fieldOfView) * 0.5f * Mathf.Deg2Rad;
        return QualitySettings.lodBias / (2f * Mathf.Tan(fov));
    }

    internal static void File(CoveredObject co)
    {
        // Objects with a reach of zero, below zero or infinite are never filed. Filed stays false
        // for them, so a later Unfile does nothing.
        if (co.ReachUnits <= 0f || float.IsInfinity(co.ReachUnits))
        {
            return; // no readable span, it stays in the populated path
        }

        long key = KeyOf(co.ReachPoint);
        if (!s_cells.TryGetValue(key, out Cell cell))
        {
            // The cell centre for a reach point at x = 100 is (1 + 0.5) × 64 = 96, and z works the
            // same way.
            cell = new Cell
            {
                CX = (Mathf.Floor(co.ReachPoint.x / CellSize) + .5f) * CellSize,
                CZ = (Mathf.Floor(co.ReachPoint.z / CellSize) + .5f) * CellSize
            };
            s_cells[key] = cell;
        }

        // Filing an object that is already in this cell returns here, before the bounds are
        // touched.
        if (!cell.Objects.Add(co))
        {
            return;
        }
        co.FiledKey = key;
        co.Filed = true;

        // Bounds only widen on add. Narrowing them after removals is left to Recompute.
        if (co.ReachUnits < cell.MinUnits)
        {
            cell.MinUnits = co.ReachUnits;
        }
        if (co.ReachUnits > cell.MaxUnits)
        {
            cell.MaxUnits = co.ReachUnits;
        }

        // Judging the object at once lets a newly filed far object park without waiting for the
        // next pass.
        if (On)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                Judge(co, cam, Factor(cam), cell);
            }
        }
    }

    /// <summary>
    /// Clearing Filed first makes repeat calls no-ops. Marking the cell dirty makes the next visit
    /// rebuild its bounds and parked count.
    /// </summary>
    internal static void Unfile(CoveredObject co)
    {
        if (!co.Filed)
        {
            return;
        }
        co.Filed = false;

        if (!s_cells.TryGetValue(co.FiledKey, out Cell cell))
        {
            return;
        }
        cell.Objects.Remove(co);
        cell.Dirty = true;
        if (cell.Objects.Count == 0)
        {
            s_cells.Remove(co.FiledKey);
        }
    }

    /// <summary>
    /// Keeps cell.Parked in step with the parks and unparks of filed objects. RunPass compares it
    /// with Objects.Count to decide whether a cell can be skipped.
    /// </summary>
    internal static void NoteParked(CoveredObject co, bool parked, int slots)
    {
        if (parked)
        {
            Parked++;
            ParkedSlots += slots;
            ParksDone++;
        }
        else
        {
            Parked--;
            ParkedSlots -= slots;
            UnparksDone++;
        }
        if (co.Filed && s_cells.TryGetValue(co.FiledKey, out Cell cell))
        {
            cell.Parked += parked ? 1 : -1;
        }
    }

    /// <summary>
    /// Handles toggle edges, then the census, then at most one slice of a pass.
    /// </summary>
    internal static void Tick()
    {
        bool on = On;
        if (on != s_wasOn)
        {
            s_wasOn = on;
            if (!on)
            {
                // Switching off unparks every live object and cancels any pass in progress.
                UnparkAll("IndirectCoverageReach off");
            }
            else
            {
                // Switching on forces a pass even if the camera has not moved.
                s_dirty = true;
                EasyBakeLog.Info("[CoverageReach] on: covered objects the camera is past the last LOD level of are parked (slots released, still hidden); see ebm_coverage");
            }
        }

        bool levels = on && LevelsOn;
        if (levels != s_wasLevels)
        {
            s_wasLevels = levels;
            if (!levels)
            {
                // Levels are still released while the toggle was on; give them back, since an
                // object that never becomes a candidate again would never get a level back.
                int checked_ = 0;
                // Iterating a copy keeps the enumeration valid even if Live changes during
                // HoldAllLevels.
                foreach (CoveredObject co in new List<CoveredObject>(CoveredObject.Live))
                {
                    if (co != null && co.IsCovering)
                    {
                        co.HoldAllLevels();
                        checked_++;
                    }
                }
                EasyBakeLog.Info($"[CoverageReach] LOD levels only off: every released level held again ({checked_} object(s) checked)");
            }
            else
            {
                s_dirty = true;
                EasyBakeLog.Info("[CoverageReach] LOD levels only on: levels the camera is not near give their slots back; see the census");
            }
        }

        // Runs before the early return, so the census still prints while the gate is off.
        Census();
        if (!on || s_cells.Count == 0)
        {
            return;
        }

        Camera cam = Utils.GetMainCamera();
        if (cam == null)
        {
            return;
        }

        // A new pass starts only when none is running. An unfinished pass keeps its start camera
        // and factor even if the camera has moved further since.
        if (s_passCell < 0)
        {
            Vector3 camPos = cam.transform.position;
            float factor = Factor(cam);
            bool moved = (camPos - s_lastPassCam).sqrMagnitude > MoveSlack * MoveSlack;
            // A last factor of zero or below, set at start, by Clear and by UnparkAll, always
            // counts as changed.
            bool changed = s_lastFactor <= 0f || Mathf.Abs(factor - s_lastFactor) > s_lastFactor * FactorChange;
            if (!moved && !changed && !s_dirty)
            {
                return;
            }
            StartPass(camPos, factor);
        }

        RunPass(cam);
    }

    /// <summary>
    /// Snapshots the cells and resets the cursors. Clearing s_dirty here means a request made
    /// during the pass triggers the following one.
    /// </summary>
    static void StartPass(Vector3 cam, float factor)
    {
        s_passCam = cam;
        s_passFactor = factor;
        s_dirty = false;
        s_passCells.Clear();
        foreach (KeyValuePair<long, Cell> kv in s_cells)
        {
            s_passCells.Add(kv.Value);
        }
        s_passCell = 0;
        s_passObject = 0;
        s_passObjects.Clear();
        Passes++;
    }

    /// <summary>
    /// Walks cells and their objects from the saved cursors until the check budget or the 1 ms
    /// deadline runs out. Unfinished work resumes on the next call. Cell visits are not timed; only
    /// object judgements read the clock.
    /// </summary>
    static void RunPass(Camera cam)
    {
        int budget = MaxChecksPerFrame;
        long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 1000; // 1 ms
        int stride = 0;
        while (s_passCell >= 0 && budget > 0)
        {
            // When the current cell's object list is used up, the walk moves to the next cell, or
            // ends the pass after the last one.
            if (s_passObjects.Count == 0 || s_passObject >= s_passObjects.Count)
            {
                if (s_passCell >= s_passCells.Count)
                {
                    EndPass();
                    return;
                }
                // The index advances before the cell is processed, so a call that resumes later
                // never visits it twice.
                Cell cell = s_passCells[s_passCell++];
                budget--;
                if (cell.Objects.Count == 0)
                {
                    continue;
                }
                if (cell.Dirty)
                {
                    Recompute(cell);
                }
                // Both envelopes padded by the cell's half-width (and the far one by a whole
                // cell) so objects well inside a cell that needs no change are not even
                // visited. A cell visit is cheap; judging every one of its objects is not.
                float dx = Mathf.Max(0f, Mathf.Abs(s_passCam.x - cell.CX) - 32f);
                float dz = Mathf.Max(0f, Mathf.Abs(s_passCam.z - cell.CZ) - 32f);
                float near = Mathf.Sqrt(dx * dx + dz * dz);
                float far = Mathf.Sqrt(
                    (Mathf.Abs(s_passCam.x - cell.CX) + 32f) * (Mathf.Abs(s_passCam.x - cell.CX) + 32f) +
                    (Mathf.Abs(s_passCam.z - cell.CZ) + 32f) * (Mathf.Abs(s_passCam.z - cell.CZ) + 32f)) + CellSize;
                // Judge the whole cell as one only when every object in it would come to the
                // same verdict and already has it; otherwise every object is judged.
                bool allFar = near > cell.MaxUnits * s_passFactor * ParkFactor + MoveSlack;
                bool allNear = far < cell.MinUnits * s_passFactor * UnparkFactor + MoveSlack;
                // With LOD levels on, near objects still need ApplyLevels for the current camera,
                // so an all-near cell cannot be skipped.
                if ((allFar && cell.Parked == cell.Objects.Count) ||
                    (allNear && cell.Parked == 0 && !LevelsOn))
                {
                    continue; // every one is already right
                }
                // The cell's objects are copied so that set changes while the cell spans several
                // calls cannot disturb the index.
                s_passObjects.Clear();
                s_passObjects.AddRange(cell.Objects);
                s_passObject = 0;
            }
            else
            {
                // Read the clock every 16 objects to keep the frame within its time cap.
                if (++stride >= 16)
                {
                    stride = 0;
                    if (Stopwatch.GetTimestamp() > deadline)
                    {
                        // Returns with the cursors kept, so the next Tick continues from the same
                        // object.
                        TimeCapped++;
                        return;
                    }
                }
                CoveredObject co = s_passObjects[s_passObject++];
                budget--;
                // A destroyed Unity object compares equal to null, so it is skipped here.
                if (co != null)
                {
                    Judge(co, cam, s_passFactor, null);
                }
            }
        }
    }

    /// <summary>
    /// The pass's camera and factor become the baseline for the moved and changed tests in Tick.
    /// </summary>
    static void EndPass()
    {
        s_passCell = -1;
        s_passObjects.Clear();
        s_lastPassCam = s_passCam;
        s_lastFactor = s_passFactor;
    }

    /// <summary>
    /// Compares the 3D distance from the live camera to ReachPoint with ReachUnits × factor, using
    /// the hysteresis thresholds. A failed unpark leaves the object parked and is counted. Levels
    /// are applied only to objects left unparked.
    /// </summary>
    static void Judge(CoveredObject co, Camera cam, float factor, Cell cell)
    {
        if (!co.IsCovering)
        {
            return;
        }
        float dist = Vector3.Distance(cam.transform.position, co.ReachPoint);
        float reach = co.ReachUnits * factor;
        if (!co.IsParked && dist > reach * ParkFactor + MoveSlack)
        {
            co.Park();
        }
        else if (co.IsParked && dist < reach * UnparkFactor + MoveSlack && !co.Unpark())
        {
            UnparkFailed++;
        }

        if (LevelsOn && !co.IsParked && co.IsCovering)
        {
            co.ApplyLevels(cam.transform.position, factor);
        }

        if (!s_saidFirst && co.IsParked)
        {
            s_saidFirst = true;
            EasyBakeLog.Info($"[CoverageReach] first park: {co.Verdict?.Name} at {dist:F0} m (its last LOD level ends at {reach:F0} m)");
        }
    }

    /// <summary>
    /// Rebuilds the bounds and parked count from scratch. This is the only place they can shrink
    /// after objects leave.
    /// </summary>
    static void Recompute(Cell cell)
    {
        cell.MinUnits = float.MaxValue;
        cell.MaxUnits = 0f;
        cell.Parked = 0;
        foreach (CoveredObject co in cell.Objects)
        {
            // A destroyed object can still be listed; ignoring it keeps the judgement to the
            // objects that are still there.
            if (co == null)
            {
                continue;
            }
            if (co.ReachUnits < cell.MinUnits)
            {
                cell.MinUnits = co.ReachUnits;
            }
            if (co.ReachUnits > cell.MaxUnits)
            {
                cell.MaxUnits = co.ReachUnits;
            }
            if (co.IsParked)
            {
                cell.Parked++;
            }
        }
        cell.Dirty = false;
    }

    /// <summary>
    /// n counts every parked object it tries to unpark, failures included. It also cancels any pass
    /// and resets the factor, so the next Tick with the gate on starts a fresh pass.
    /// </summary>
    internal static void UnparkAll(string why)
    {
        int n = 0;
        foreach (CoveredObject co in new List<CoveredObject>(CoveredObject.Live))
        {
            if (co != null && co.IsParked)
            {
                if (!co.Unpark())
                {
                    UnparkFailed++;
                }
                n++;
            }
        }
        s_passCell = -1;
        s_passObjects.Clear();
        s_lastFactor = -1f;
        if (n > 0)
        {
            EasyBakeLog.Info($"[CoverageReach] {n} parked object(s) back in the batches ({why})");
        }
    }

    /// <summary>
    /// Drops every cell, cancels any pass, zeroes the running totals and forces a fresh pass.
    /// </summary>
    internal static void Clear()
    {
        s_cells.Clear();
        s_passCell = -1;
        s_passObjects.Clear();
        Parked = ParkedSlots = 0;
        s_lastFactor = -1f;
    }

    static float s_nextCensus;

    /// <summary>
    /// Runs at most once per 30 s of unscaled time. The timer moves on even when nothing is logged.
    /// The per-interval tallies are cleared only by CensusText, so they keep growing until a census
    /// is actually printed.
    /// </summary>
    static void Census()
    {
        float now = Time.unscaledTime;
        if (now < s_nextCensus)
        {
            return;
        }
        s_nextCensus = now + 30f;
        if (!EasyBakeLog.DebugOn() || CoveredObject.Live.Count == 0 || BelriNiaPlugin.CoverageCensus is not { Value: true })
        {
            return;
        }
        EasyBakeLog.Debug(CensusText());
    }

    /// <summary>
    /// Indexed by the integer value of Verdict.Kind. A kind outside this range is counted under
    /// index 0.
    /// </summary>
    static readonly string[] s_kinds = { "None", "Pickable", "Tree", "Destructible", "MineRock5", "MineRock", "Piece", "Item", "LocationProp" };
    /// <summary>
    /// Band edges give indexes 0 to 3: under 64, 64 to 128, 128 to 192, and 192 and beyond. For
    /// example, d = 150 falls in band 2.
    /// </summary>
    static readonly float[] s_bands = { 64f, 128f, 192f };
    static readonly Dictionary<string, int> s_propInst = new();

    internal static string CensusText()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null)
        {
            return "[CoverageReach] census: no camera";
        }
        float factor = Factor(cam);
        Vector3 cp = cam.transform.position;

        int kinds = s_kinds.Length;
        int[] objs = new int[kinds], insts = new int[kinds], noDist = new int[kinds], past = new int[kinds], pastInst = new int[kinds], parked = new int[kinds];
        int[,] band = new int[kinds, 4];
        foreach (CoveredObject co in CoveredObject.Live)
        {
            if (co == null || !co.IsCovering)
            {
                continue;
            }
            int k = co.Verdict != null ? (int)co.Verdict.Kind : 0;
            if ((uint)k >= kinds)
            {
                k = 0;
            }
            // held is the object's instance count. never is the number of those instances that are
            // never distance-culled.
            int held = co.HeldInstances(out int never);
            objs[k]++;
            insts[k] += held;
            noDist[k] += never;

            float d = Vector3.Distance(cp, co.ReachPoint);
            int bd = d < s_bands[0] ? 0 : d < s_bands[1] ? 1 : d < s_bands[2] ? 2 : 3;
            band[k, bd]++;

            // Uses plain reach × factor without the park margin, so past can differ from the
            // parked count.
            if (!float.IsInfinity(co.ReachUnits) && co.ReachUnits > 0f && d > co.ReachUnits * factor)
            {
                past[k]++;
                pastInst[k] += held;
            }
            if (co.IsParked)
            {
                parked[k]++;
            }
        }

        StringBuilder sb = new($"[CoverageReach] census (camera, lodBias {QualitySettings.lodBias:F2}, gate {(On ? "on" : "off")}, {Parked} parked = {ParkedSlots} slots released, passes {Passes}, parks {ParksDone}, unparks {UnparksDone}, unpark failures {UnparkFailed}, 1 ms caps {TimeCapped}; LOD levels only {(LevelsOn ? "on" : "off")}: {CoveredObject.LevelsOff} level(s) off = {CoveredObject.LevelSlotsOff} slots released, level offs {CoveredObject.LevelOffs}, ons {CoveredObject.LevelOns}):");
        int totalObjs = 0, totalInst = 0, totalNever = 0, totalPast = 0, totalPastInst = 0;
        for (int k = 0; k < kinds; k++)
        {
            if (objs[k] == 0)
            {
                continue;
            }
            totalObjs += objs[k]; totalInst += insts[k]; totalNever += noDist[k]; totalPast += past[k]; totalPastInst += pastInst[k];
            sb.Append($"\n  {s_kinds[k]}: {objs[k]} obj, {insts[k]} inst ({(float)insts[k] / objs[k]:F1}/obj), never distance-culled {noDist[k]} inst; by distance <64 {band[k, 0]}, 64-128 {band[k, 1]}, 128-192 {band[k, 2]}, 192+ {band[k, 3]}; past their last LOD now {past[k]} obj / {pastInst[k]} inst; parked {parked[k]}");
        }
        // Per location-prop prefab: held instances and prefabs kept vanilla with the reason.
        s_propInst.Clear();
        foreach (CoveredObject co in CoveredObject.Live)
        {
            if (co == null || !co.IsCovering || co.Verdict == null || co.Verdict.Kind != CoverageRules.Kind.LocationProp)
            {
                continue;
            }
            string nm = co.Verdict.Name ?? "?";
            s_propInst.TryGetValue(nm, out int had);
            s_propInst[nm] = had + co.HeldInstances(out _);
        }
        if (s_propInst.Count > 0)
        {
            List<KeyValuePair<string, int>> props = new(s_propInst);
            // Sorted by instance count, highest first. Only the first ten are printed.
            props.Sort((a, b) => b.Value.CompareTo(a.Value));
            sb.Append("\n  location props covered, top by instances:");
            for (int i = 0; i < props.Count && i < 10; i++)
            {
                sb.Append($" {props[i].Key} {props[i].Value};");
            }
        }
        int propKept = 0;
        Dictionary<string, int> propReasons = new();
        foreach (KeyValuePair<int, CoverageRules.Verdict> kv in CoverageRules.All)
        {
            CoverageRules.Verdict v = kv.Value;
            if (v != null && v.Refusal != null && v.Refusal.StartsWith("location prop kept vanilla", StringComparison.Ordinal))
            {
                propKept++;
                propReasons.TryGetValue(v.Refusal, out int had);
                propReasons[v.Refusal] = had + 1;
            }
        }
        if (propKept > 0)
        {
            sb.Append("\n  location prop prefabs kept vanilla:");
            foreach (KeyValuePair<string, int> kv in propReasons)
            {
                // Drops the first 28 characters, two beyond the 26-character prefix matched above,
                // so each matched reason must be at least 28 characters long.
                sb.Append($" {kv.Key.Substring(28)} {kv.Value};");
            }
        }
        // Cleared each line so every number is per 30 s, not lifetime.
        sb.Append("\n  re-covers / hand-backs since last line by reason:");
        if (CoveredObject.RefreshReasons.Count == 0)
        {
            sb.Append(" none");
        }
        foreach (KeyValuePair<string, int> kv in CoveredObject.RefreshReasons)
        {
            sb.Append($" {kv.Key} {kv.Value};");
        }
        sb.Append($" vanilla-hook calls skipped (nothing changed) {CoveredObject.RefreshesSkipped}");
        if (CoveredObject.RefusalsByPrefab.Count > 0)
        {
            List<KeyValuePair<string, int>> owners = new(CoveredObject.RefusalsByPrefab);
            owners.Sort((a, b) => b.Value.CompareTo(a.Value));
            sb.Append("\n  renderers refused since last line, by prefab/part: reason:");
            for (int i = 0; i < owners.Count && i < 15; i++)
            {
                sb.Append($" {owners[i].Key} x{owners[i].Value};");
            }
            // Cleared after printing, so each line shows only what happened since the previous
            // one.
            CoveredObject.RefusalsByPrefab.Clear();
        }
        if (CoveredObject.PartToggleByPrefab.Count > 0)
        {
            List<KeyValuePair<string, int>> owners = new(CoveredObject.PartToggleByPrefab);
            owners.Sort((a, b) => b.Value.CompareTo(a.Value));
            sb.Append("\n  part on/off re-covers by prefab:");
            for (int i = 0; i < owners.Count && i < 12; i++)
            {
                sb.Append($" {owners[i].Key} {owners[i].Value};");
            }
            CoveredObject.PartToggleByPrefab.Clear();
        }
        CoveredObject.RefreshReasons.Clear();
        CoveredObject.RefreshesSkipped = 0;
        // The share of held instances past their last LOD, such as 300 of 1200 giving 25 %, with
        // zero printed when nothing is held.
        sb.Append($"\n  total (inst = what each object holds when drawn; parked objects counted at that size, see the header for slots released): {totalObjs} obj, {totalInst} inst, never distance-culled {totalNever} inst, past their last LOD {totalPast} obj / {totalPastInst} inst ({(totalInst > 0 ? 100f * totalPastInst / totalInst : 0f):F0} % of held: what the gate releases)");
        return sb.ToString();
    }
}
