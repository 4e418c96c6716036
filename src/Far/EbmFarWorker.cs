using System;
using System.Collections.Generic;
using System.Threading;

namespace BelriNia.EasyBake.Far
{
  // A single background thread that works through a queue of jobs.
  //
  // The job runs on that thread; its callback is handed to EbmFarJobs and runs on the game's thread.
  internal sealed class EbmFarWorker<TInput, TOutput> where TInput : class where TOutput : class, new()
  {
    private readonly string _name;
    private readonly Action<TInput, TOutput> _process;

    private Thread _thread;
    private readonly Queue<KeyValuePair<TInput, Action<TOutput>>> _jobs = new Queue<KeyValuePair<TInput, Action<TOutput>>>();
    private readonly object _lock = new object();

    internal EbmFarWorker(string name, Action<TInput, TOutput> process)
    {
      _name = name ?? "EbmFarWorker";
      _process = process ?? throw new ArgumentNullException(nameof(process));
    }

    internal void QueueJob(TInput input, Action<TOutput> callback)
    {
      if (input == null || callback == null) return;
      lock (_lock)
      {
        // The thread is started on the first job, and started again if it is no longer alive.
        if (_thread == null || !_thread.IsAlive)
        {
          _thread = new Thread(Loop) { Name = "GalreLio_" + _name, IsBackground = true, Priority = ThreadPriority.BelowNormal };
          _thread.Start();
        }
        _jobs.Enqueue(new KeyValuePair<TInput, Action<TOutput>>(input, callback));
        // Wakes the worker if it is waiting on an empty queue.
        Monitor.Pulse(_lock);
      }
    }

    private void Loop()
    {
      while (true)
      {
        KeyValuePair<TInput, Action<TOutput>> job;
        lock (_lock)
        {
          while (_jobs.Count == 0) Monitor.Wait(_lock);
          job = _jobs.Dequeue();
        }

        try
        {
          // Each job gets its own output object, which is then handed to that job's callback.
          var output = new TOutput();
          _process(job.Key, output);

          // The callback works on the game's world, so it is scheduled to run on the game's thread.
          var captured = job.Value;
          EbmFarJobs.Schedule(WorkPriority.High, () =>
          {
            try { captured(output); }
            catch (Exception v_e) { EasyBakeLog.Warn("[" + _name + "] Callback failed: " + v_e.Message); }
          });
        }
        catch (Exception v_e) 
        { 
          // When the job throws, its callback is never scheduled.
          EasyBakeLog.Warn("[" + _name + "] Job failed: " + v_e.Message + "\n" + v_e.StackTrace); 
        }
      }
    }
  }
}
