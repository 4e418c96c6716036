using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace BelriNia.EasyBake.Far
{
  // Work for the FAR part that has to run on the game's thread, queued from anywhere and drained each
  // frame within a small time budget.
  //
  // Work runs in four lanes, one per WorkPriority: lanes are drained in order, and the frame stops as soon
  // as the budget is used up.
  internal static class EbmFarJobs
  {
    // The time a frame may spend draining work, in milliseconds.
    internal const double BudgetMs = 1.0;

    // One lane per priority.
    private const int Lanes = 4;

    private const string LogPrefix = "[Far] jobs:";

    private static readonly object s_lock = new object();
    private static readonly Queue<Action>[] s_actions = new Queue<Action>[Lanes] { new Queue<Action>(), new Queue<Action>(), new Queue<Action>(), new Queue<Action>() };
    private static readonly List<IEnumerator>[] s_coroutines = new List<IEnumerator>[Lanes] { new List<IEnumerator>(), new List<IEnumerator>(), new List<IEnumerator>(), new List<IEnumerator>() };

    // Queues a single piece of work in its priority's lane.
    internal static void Schedule(WorkPriority a_priority, Action a_action)
    {
      if (a_action == null) return;
      lock (s_lock) s_actions[Lane(a_priority)].Enqueue(a_action);
    }

    // Work that runs in steps, one step a frame, until it is done.
    internal static void ScheduleCoroutine(WorkPriority a_priority, IEnumerator a_steps)
    {
      if (a_steps == null) return;
      lock (s_lock) s_coroutines[Lane(a_priority)].Add(a_steps);
    }

    internal static void Drain()
    {
      var v_start = Stopwatch.GetTimestamp(); // when the frame's work began
      // Converts the budget to timestamp ticks, for example 1.0 ms at a frequency of 10,000,000
      // ticks a second gives 10,000 ticks.
      long v_budget = (long)(BudgetMs * Stopwatch.Frequency / 1000.0); // the longest the frame is given
      bool v_any = false; // whether anything of the frame has run yet

      for (int v_lane = 0; v_lane < Lanes; v_lane++)
      {
        // Each still-running coroutine takes one small step on the game's thread each frame, inside the
        // budget only.
        s_step.Clear();
        // The lane is copied under the lock so steps run without holding it; coroutines added
        // during this frame's steps wait until the next frame.
        lock (s_lock) if (s_coroutines[v_lane].Count > 0) s_step.AddRange(s_coroutines[v_lane]);

        if (s_step.Count > 0)
        {
          s_finished.Clear();
          foreach (var v_coroutine in s_step)
          {
            // The first piece of the frame always runs, even with the budget already spent, so
            // every frame makes some progress.
            if (v_any && Stopwatch.GetTimestamp() - v_start >= v_budget) break;
            v_any = true;
            bool v_more; // whether there is more of this piece of work after this frame
            try { v_more = v_coroutine.MoveNext(); }
            catch (Exception v_e) { EasyBakeLog.Warn("[Far] jobs: a coroutine step failed: " + v_e.Message); v_more = false; }
            // A step that throws counts as finished and is dropped from its lane.
            if (!v_more) s_finished.Add(v_coroutine);
          }

          if (s_finished.Count > 0)
            lock (s_lock) { for (int v_i = 0; v_i < s_finished.Count; v_i++) s_coroutines[v_lane].Remove(s_finished[v_i]); }
          s_step.Clear();
          s_finished.Clear();
        }

        while (true)
        {
          // Returns rather than breaks, so once the budget is spent the later lanes wait for the
          // next frame.
          if (v_any && Stopwatch.GetTimestamp() - v_start >= v_budget) return;

          Action v_action;
          lock (s_lock)
          {
            // An empty lane moves the drain on to the next lane.
            if (s_actions[v_lane].Count == 0) break;
            v_action = s_actions[v_lane].Dequeue();
          }

          v_any = true;
          try { v_action(); } catch (Exception v_e) { EasyBakeLog.Warn("[Far] jobs: an action failed: " + v_e.Message); }
        }
      }
    }

    /// <summary>
    /// A coroutine counts as one piece of pending work however many steps it has left.
    /// </summary>
    internal static int Pending { get { lock (s_lock) { int v_total = 0; for (int v_i = 0; v_i < Lanes; v_i++) v_total += s_actions[v_i].Count + s_coroutines[v_i].Count; return v_total; } } }

    // A priority outside the list lands in the third lane.
    private static int Lane(WorkPriority a_priority) => (int)a_priority >= 0 && (int)a_priority < Lanes ? (int)a_priority : 2;

    // The step list a frame reuses, to not allocate one each.
    private static readonly List<IEnumerator> s_step = new List<IEnumerator>();
    /// <summary>
    /// These lists are used without the lock, so Drain must only ever run on one thread.
    /// </summary>
    private static readonly List<IEnumerator> s_finished = new List<IEnumerator>();
  }
}
