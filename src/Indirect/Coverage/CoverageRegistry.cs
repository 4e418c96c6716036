using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BelriNia.EasyBake.Indirect.Coverage
{
  /// <summary>
  /// Remembers loading pieces when their view wakes (at the cost of a
  /// dictionary entry) instead of walking their hierarchy there, and
  /// attaches the coverage component only once the camera can reach them.
  /// With the reach gate on (CoverageRegistryReachGate), farther objects
  /// wait in a cell grid drained as the camera gets close.
  /// </summary>
  internal static class CoverageRegistry
  {
    /// <summary>
    /// Largest Units among filed entries. It is never infinite, because an entry of unknown size
    /// always passes the reach test and so is never filed.
    /// </summary>
    private static float s_maxWaitingUnits;
    private static float s_nextCensus;
    private static float s_nextSweep;
    private static int c_registered;
    private static int c_attachedNow;
    private static int c_attachedLate;
    private static int c_dropped;
    private static int c_removedByDestroy;
    private static int c_cellChecks;
    private static int c_passes;
    private static int c_lateWorstFrames;
    private static double c_ms;
    private static double c_worstMs;
    private static int s_verified;
    private static int s_verifyMismatch;
    private static bool s_saidOn;

    internal static bool On =>
      BelriNiaPlugin.CoverageRegistryAttach != null
      && BelriNiaPlugin.CoverageRegistryAttach.Value;

    private static bool VerifyOn =>
      BelriNiaPlugin.CoverageRegistryVerify != null
      && BelriNiaPlugin.CoverageRegistryVerify.Value;

    /// <summary>How many pieces are remembered and still waiting, for the
    /// census compare.</summary>
    internal static int Waiting => s_entries.Count;

    /// <summary>
    /// The Awake hook. Records the zdo and its verdict: no hierarchy walk,
    /// no bounds.
    /// </summary>
    internal static bool Register(ZNetView view)
    {
      var zdo = view != null ? view.GetZDO() : null;
      if (zdo == null)
      {
        // Every path returns true. A missing zdo or a refusal just leaves the object unregistered.
        return true;
      }

      var go = view.gameObject;
      int prefab = zdo.GetPrefab();
      var verdict = CoverageRules.For(prefab, go);
      if (verdict.Refusal != null)
      {
        return true;
      }

      if (!s_saidOn)
      {
        s_saidOn = true;
        EasyBakeLog.Info("[CoverageRegistry] on: loading objects are registered, and handed to the indirect batches late in the frame once the camera can reach them (CoverageRegistryAttach)");
      }

      var t = view.transform;
      var entry = new Entry
      {
        View = view,
        Verdict = verdict,
        Prefab = prefab,
        Units = UnitsFor(prefab, go, t),
        Pos = t.position,
        Frame = Time.frameCount,
      };
      s_entries[zdo.m_uid] = entry;
      s_new.Add(zdo.m_uid);
      ++c_registered;
      return true;
    }

    private static float UnitsFor(int prefab, GameObject go, Transform t)
    {
      // Cached per prefab without scale; each instance's scale is applied below.
      if (!s_prefabUnits.TryGetValue(prefab, out var units))
      {
        // +inf when there is no LOD group: no extent is known, and the
        // reach test then lets the object through.
        units = float.PositiveInfinity;
        var lod = go.GetComponent<LODGroup>();
        if (lod != null)
        {
          var lods = lod.GetLODs();
          // Uses the last LOD's transition height, the screen fraction below which the object is
          // culled. For size 4 and h 0.02 that gives units 200, and a lossy scale of 1.5 on its
          // largest axis gives 300.
          var h = lods.Length != 0 ? lods[lods.Length - 1].screenRelativeTransitionHeight : 0f;
          if (h > 0f && lod.size > 0f)
          {
            units = lod.size / h;
          }
        }

        s_prefabUnits[prefab] = units;
      }

      if (float.IsInfinity(units))
      {
        return units;
      }

      var lossy = t.lossyScale;
      return units
        * Mathf.Max(Mathf.Abs(lossy.x), Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
    }

    /// <summary>
    /// The ZNetScene.Destroy prefix's job: drop a remembered record when its
    /// zdo is destroyed still unclaimed.
    /// </summary>
    internal static void OnDestroy(ZDO zdo)
    {
      if (s_entries.Count == 0 || zdo == null)
      {
        return;
      }

      if (!s_entries.TryGetValue(zdo.m_uid, out var e))
      {
        return;
      }

      Unfile(zdo.m_uid, e);
      s_entries.Remove(zdo.m_uid);
      ++c_removedByDestroy;
    }

    internal static void Clear()
    {
      s_entries.Clear();
      s_new.Clear();
      s_cells.Clear();
      s_prefabUnits.Clear();
      // MinValue makes the first tick count as a cell change.
      s_camCell = long.MinValue;
      s_maxWaitingUnits = 0f;
    }

    // Fine grid: a farther object waits in its cell, so no pass touches far
    // cells.
    private const float CellSize = 64f;
    // Fat over the reach test, so a pass gated at the cell frontier is slightly
    // generous; the exact test decides, this only bounds what a pass must
    // visit.
    private const float ReachFactor = 1.25f;
    // Absolute slack on top of the relative limit: covers the offset between
    // the object's position and its center, and the gap inside the extent
    // approximation, with margin.
    private const float ReachSlack = 96f;
    // Bounds how many new entries one pass examines.
    private const int NewPerPassCap = 512;
    // Debug-only cross-check ceiling: the verify re-judges this many
    // registered objects and logs any difference, then stops re-judging.
    private const int VerifyMax = 2000;
    // Pass budget: the new-entry drain stops (and resumes next frame) once
    // it has spent this much time.
    private const double PassBudgetMs = 2.0;

    private struct Entry
    {
      public ZNetView View;
      public CoverageRules.Verdict Verdict;
      public int Prefab;
      public float Units;
      public Vector3 Pos;
      public long Cell;
      public int Frame;
      public bool Filed;
    }

    private static readonly Dictionary<ZDOID, Entry> s_entries = new Dictionary<ZDOID, Entry>();
    private static readonly List<ZDOID> s_new = new List<ZDOID>(256);
    private static readonly Dictionary<long, List<ZDOID>> s_cells = new Dictionary<long, List<ZDOID>>();
    private static readonly Dictionary<int, float> s_prefabUnits = new Dictionary<int, float>();
    private static readonly List<long> s_scan = new List<long>(64);
    private static long s_camCell = long.MinValue;

    private static long KeyOf(Vector3 p)
    {
      var cx = (long)Mathf.FloorToInt(p.x / CellSize);
      var cz = (long)Mathf.FloorToInt(p.z / CellSize);
      // cx goes in the high 32 bits and cz in the low 32. The mask stops a negative cz from
      // sign-extending over cx. For x -10 and z 130, cx is -1 and cz is 2.
      return (cx << 32) ^ (cz & 0xffffffffL);
    }

    private static void File(ZDOID id, ref Entry e)
    {
      e.Cell = KeyOf(e.Pos);
      e.Filed = true;
      if (!s_cells.TryGetValue(e.Cell, out var list))
      {
        list = new List<ZDOID>(8);
        s_cells[e.Cell] = list;
      }

      list.Add(id);
      if (e.Units > s_maxWaitingUnits)
      {
        s_maxWaitingUnits = e.Units;
      }
    }

    private static void Unfile(ZDOID id, Entry e)
    {
      if (!e.Filed || !s_cells.TryGetValue(e.Cell, out var list))
      {
        return;
      }

      var i = list.IndexOf(id);
      if (i >= 0)
      {
        // Swap with the last element and drop it: removal without shifting, and list order is not
        // kept.
        list[i] = list[list.Count - 1];
        list.RemoveAt(list.Count - 1);
      }

      if (list.Count == 0)
      {
        // Empty cells are removed, so s_cells.Count counts only occupied cells.
        s_cells.Remove(e.Cell);
      }
    }

    /// <summary>
    /// The extent-based reach test; off, every entry counts as in reach.
    /// </summary>
    private static bool ReachGateOn =>
      BelriNiaPlugin.CoverageRegistryReachGate != null
      && BelriNiaPlugin.CoverageRegistryReachGate.Value;

    private static bool InReach(in Entry e, Vector3 cam, float factor)
    {
      // Off: nothing filters. An unknown size is never a veto either.
      return !ReachGateOn
        || float.IsInfinity(e.Units)
        || Vector3.Distance(cam, e.Pos) <= (e.Units * factor * ReachFactor) + ReachSlack;
    }

    /// <summary>
    /// The per-frame pass. Step 1 drains the freshly registered entries
    /// (bounded per pass): those in reach are attached, the rest filed in
    /// their cell. Step 2 runs when the camera changes cell and re-checks
    /// the cells that could hold an entry now in reach. Step 3, every 30 s,
    /// drops records whose views are gone and recomputes the largest
    /// waiting extent.
    /// </summary>
    internal static void Tick()
    {
      Census();
      // With nothing remembered, any ids left in s_new point nowhere, so they are dropped.
      if (s_entries.Count == 0)
      {
        s_new.Clear();
        return;
      }

      // While off, or while batches are inactive, remembered entries wait untouched.
      if (!On || !IndirectBatches.Active)
      {
        return;
      }

      var cam = Utils.GetMainCamera();
      if (cam == null)
      {
        return;
      }

      var camPos = cam.transform.position;
      var camCell = KeyOf(camPos);
      var cellChanged = camCell != s_camCell;
      var now = Time.unscaledTime;

      bool spins = now >= s_nextSweep;
      if (s_new.Count == 0 && !cellChanged && !spins)
      {
        return;
      }

      var pass = Stopwatch.GetTimestamp();
      // Deadline in Stopwatch ticks: 2 ms times ticks per millisecond.
      var budgetTicks = pass + (long)(PassBudgetMs * Stopwatch.Frequency / 1000.0);
      var factor = CoverageReach.Factor(cam);
      if (s_new.Count > 0)
      {
        int attached = 0;
        var n = 0;
        for (; n < s_new.Count && attached < NewPerPassCap; ++n)
        {
          // The clock is read only when attached ends in binary 1111, once every 16. The budget
          // can overrun by up to 15 entries' work. attached also counts dropped and filed entries.
          if ((attached & 0xF) == 0xF && Stopwatch.GetTimestamp() > budgetTicks)
          {
            break;
          }

          var zIdN = s_new[n];
          // Skipped ids still advance n, so they leave s_new with the processed prefix.
          if (!s_entries.TryGetValue(zIdN, out var e) || e.Filed)
          {
            continue;
          }

          ++attached;
          if (e.View == null)
          {
            // The view went away before a pass reached it: forget the record.
            s_entries.Remove(zIdN);
            ++c_dropped;
            continue;
          }

          if (ReachGateOn && !InReach(e, camPos, factor))
          {
            // Not reached from this camera: file it against its cell, and
            // let the cell frontier bring it in as the camera gets close.
            File(zIdN, ref e);
            s_entries[zIdN] = e;
            continue;
          }

          Attach(zIdN, e, late: false);
        }

        // Drained entries are done; the cap leaves the rest for the next
        // tick.
        if (n >= s_new.Count)
        {
          s_new.Clear();
        }
        else
        {
          s_new.RemoveRange(0, n);
        }
      }

      if (cellChanged && s_cells.Count > 0)
      {
        s_camCell = camCell;
        // Fattened largest waiting extent in cells, clamped so the grid
        // stays cheap per tick against pathological sizes.
        int cellsHalf = Mathf.CeilToInt(((s_maxWaitingUnits * factor * ReachFactor) + ReachSlack) / CellSize) + 1;
        if (cellsHalf > 64)
        {
          cellsHalf = 64;
        }

        var c0 = (long)Mathf.FloorToInt(camPos.x / CellSize);
        var r0 = (long)Mathf.FloorToInt(camPos.z / CellSize);
        s_scan.Clear();
        // The window is walked only when it has fewer cells than are occupied. Otherwise listing
        // every occupied cell costs less.
        if ((2 * cellsHalf + 1) * (2 * cellsHalf + 1) < s_cells.Count)
        {
          for (var dc = c0 - cellsHalf; dc <= c0 + cellsHalf; ++dc)
          {
            for (var dr = r0 - cellsHalf; dr <= r0 + cellsHalf; ++dr)
            {
              // Same packing as KeyOf.
              var k = (dc << 32) ^ (dr & 0xffffffffL);
              if (s_cells.ContainsKey(k))
              {
                s_scan.Add(k);
              }
            }
          }
        }
        else
        {
          s_scan.AddRange(s_cells.Keys);
        }

        // A snapshot of keys, since cells are removed from s_cells inside this loop.
        foreach (var key in s_scan)
        {
          if (!s_cells.TryGetValue(key, out var list))
          {
            continue;
          }

          ++c_cellChecks;
          // Walking backwards keeps RemoveAt from skipping the next id.
          for (var i = list.Count - 1; i >= 0; --i)
          {
            var zId = list[i];
            if (!s_entries.TryGetValue(zId, out var e))
            {
              list.RemoveAt(i);
              continue;
            }

            if (e.View == null)
            {
              list.RemoveAt(i);
              s_entries.Remove(zId);
              ++c_dropped;
              continue;
            }

            if (!ReachGateOn || InReach(e, camPos, factor))
            {
              list.RemoveAt(i);
              e.Filed = false;
              Attach(zId, e, late: true);
            }
          }

          if (list.Count == 0)
          {
            s_cells.Remove(key);
          }
        }
      }
      else if (cellChanged)
      {
        s_camCell = camCell;
      }

      if (spins)
      {
        s_nextSweep = now + 30f;
        // Drop records whose views are gone and recompute the largest
        // waiting extent.
        s_maxWaitingUnits = 0f;
        s_scan.Clear();
        s_scan.AddRange(s_cells.Keys);
        foreach (var key in s_scan)
        {
          // Every key in the snapshot is still present here: this loop only removes the key it is
          // on.
          var list = s_cells[key];
          for (var i = list.Count - 1; i >= 0; --i)
          {
            var zId = list[i];
            if (!s_entries.TryGetValue(zId, out var e) || e.View == null)
            {
              if (s_entries.Remove(zId))
              {
                ++c_dropped;
              }

              list.RemoveAt(i);
              continue;
            }

            if (e.Units > s_maxWaitingUnits)
            {
              s_maxWaitingUnits = e.Units;
            }
          }

          if (list.Count == 0)
          {
            s_cells.Remove(key);
          }
        }
      }

      var ms = (Stopwatch.GetTimestamp() - pass) * 1000.0 / Stopwatch.Frequency;
      ++c_passes;
      c_ms += ms;
      if (ms > c_worstMs)
      {
        c_worstMs = ms;
      }
    }

    /// <summary>
    /// Attaches the coverage component with the verdict recorded at Awake,
    /// then releases the record.
    /// </summary>
    private static void Attach(ZDOID id, Entry e, bool late)
    {
      // Removed first, so the record is released even when the view is gone or a component already
      // exists.
      s_entries.Remove(id);
      var view = e.View;
      if (view == null)
      {
        ++c_dropped;
        return;
      }

      var go = view.gameObject;
      if (VerifyOn && s_verified < VerifyMax)
      {
        ++s_verified;
        var cur = CoverageRules.Judge(go);
        // A mismatch is a change in whether there is a refusal, or a different kind.
        if ((cur.Refusal == null) != (e.Verdict.Refusal == null) || cur.Kind != e.Verdict.Kind)
        {
          ++s_verifyMismatch;
          // s_verifyMismatch is never reset, so only the first five mismatches are ever logged.
          if (s_verifyMismatch <= 5)
          {
            EasyBakeLog.Debug($"[CoverageRegistry] verify: {e.Verdict.Name} registered as {e.Verdict.Kind} / {e.Verdict.Refusal ?? "covered"}, judged now {cur.Kind} / {cur.Refusal ?? "covered"}");
          }
        }
      }

      // An existing component keeps its own verdict, and the object counts as neither attached now
      // nor late.
      if (go.GetComponent<CoveredObject>() != null)
      {
        return;
      }

      go.AddComponent<CoveredObject>().Verdict = e.Verdict;
      if (late)
      {
        ++c_attachedLate;
        var frames = Time.frameCount - e.Frame;
        if (frames > c_lateWorstFrames)
        {
          c_lateWorstFrames = frames;
        }
      }
      else
      {
        ++c_attachedNow;
      }
    }

    /// <summary>
    /// Logs the counters every 30 s, so the cost is visible, then resets
    /// them.
    /// </summary>
    private static void Census()
    {
      var now = Time.unscaledTime;
      if (now < s_nextCensus)
      {
        return;
      }

      // On the first call only the next census is scheduled; nothing is logged.
      var first = s_nextCensus <= 0.0;
      s_nextCensus = now + 30f;
      if (!first && (c_registered > 0 || s_entries.Count > 0) && EasyBakeLog.DebugOn())
      {
        EasyBakeLog.Debug(
          $"[CoverageRegistry] 30 s: {c_registered} registered in Awake (no component), {c_attachedNow} attached at their first pass (in reach), "
          + $"{c_attachedLate} attached late (camera came into reach; worst {c_lateWorstFrames} frame(s) after Awake), {s_entries.Count} waiting out of reach in {s_cells.Count} cell(s), "
          + $"{c_removedByDestroy} removed by ZNetScene.Destroy, {c_dropped} dropped (destroyed without it); {c_passes} pass(es) {c_ms:0.00} ms, worst {c_worstMs:0.00} ms, {c_cellChecks} cell check(s)"
          + (VerifyOn ? $"; verify {s_verified} of {VerifyMax} checked, {s_verifyMismatch} mismatch(es)" : ""));
      }

      // Reset every 30 s whether or not the line was logged. s_verified and s_verifyMismatch carry
      // on, so VerifyMax caps the whole session.
      c_registered = c_attachedNow = c_attachedLate = c_dropped = c_removedByDestroy = c_cellChecks = c_passes = c_lateWorstFrames = 0;
      c_ms = c_worstMs = 0.0;
    }
  }
}
