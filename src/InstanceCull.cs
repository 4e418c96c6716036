/*
 * Builds, at most once per frame on the main thread, a widened frustum pushed outwards plus the
 * sun direction, and lets callers post jobs that copy that view and are culled sphere by sphere on
 * one background thread started on first use. View must have run in the current frame before Post,
 * because Post copies the static planes, camera and sun fields that View fills. Jobs pass through
 * a locked queue and an auto-reset event. The worker writes the indices of surviving spheres into
 * the job's Out array, sets OutCount and only then raises Done, which the main thread polls.
 * Worker time is added with Interlocked, so WorkerTicks reads the 64-bit total whole.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace BelriNia.EasyBake
{
    //   The frustum test for an instanced group runs off the main thread: each posted job tests its bounding spheres
    // against the view of the frame it was posted in, on one background worker .
    internal static class InstanceCull
    {
        //   The field of view is widened by FovMargin and the frustum planes are moved outwards before the test .
        internal const float FovMargin = 1.15f;
        internal const float MaxTurnDeg = 10f;
        internal const float MaxJumpM = 20f;
        internal const float TravelMarginM = 2f;

        /// <summary>
        /// Created on the first Post and never stopped; as a background thread it does not keep the
        /// process alive.
        /// </summary>
        private static Thread s_thread;
        private static long s_workerTicks;
        private static int s_jobs;
        private static bool s_viewOk;
        private static Vector3 s_camPos;
        private static Vector3 s_camFwd;
        private static Vector3 s_sunDir;
        private static float s_shadowDist;
        private static bool s_hasSun;
        private static Vector3 s_lastCamPos;
        /// <summary>
        /// Camera speed in metres per second, measured between frames in which View refreshed,
        /// capped at 200.
        /// </summary>
        private static float s_speed;

        //   The setting; false while it is not bound .
        internal static bool Enabled
        {
            get { return BelriNiaPlugin.InstancedInstanceCull != null && BelriNiaPlugin.InstancedInstanceCull.Value; }
        }

        //   Worker time and job count, read on the main thread .
        internal static long WorkerTicks { get { return Interlocked.Read(ref s_workerTicks); } }
        internal static int Jobs { get { return s_jobs; } }
        internal static void ResetStats()
        {
            Interlocked.Exchange(ref s_workerTicks, 0L);
            s_jobs = 0;
        }

        // The main-thread view for this frame, extruded, and the sun for shadow casters . False when there is no camera.
        internal static bool View(out Vector3 camPos, out Vector3 camFwd)
        {
            int frame = Time.frameCount;
            // The view is refreshed at most once per frame; later calls in the same frame return
            // the cached values and flag.
            if (frame != s_frame)
            {
                s_frame = frame;
                s_viewOk = false;
                Camera cam = Camera.main;
                if (cam != null)
                {
                    s_camPos = cam.transform.position;
                    s_camFwd = cam.transform.forward;
                    // Flooring the delta at 1 ms keeps a zero frame time from dividing by zero.
                    float dt = Mathf.Max(Time.unscaledDeltaTime, 1f / 1000f);
                    // s_lastCamPos starts at the origin, so the first measurement can be large and
                    // is held by the 200 m/s cap.
                    s_speed = Mathf.Min((s_camPos - s_lastCamPos).magnitude / dt, 200f);
                    s_lastCamPos = s_camPos;

                    // Both field of view and aspect are scaled by FovMargin, e.g. a 65° view
                    // becomes 74.75°, clamped at 170° so the projection stays finite.
                    Matrix4x4 proj = Matrix4x4.Perspective(
                        Mathf.Min(cam.fieldOfView * FovMargin, 170f), cam.aspect * FovMargin,
                        cam.nearClipPlane, cam.farClipPlane);
                    // The planes face inwards, so adding to each distance below moves every plane
                    // outwards by the same amount.
                    GeometryUtility.CalculateFrustumPlanes(proj * cam.worldToCameraMatrix, s_planes);
                    // e.g. at 30 m/s and 60 fps: 2 + 30 × 0.0167 × 2 ≈ 3 m of slack; the margin
                    // grows with speed, so faster movement keeps a wider band of spheres.
                    float extrude = TravelMarginM + s_speed * dt * 2f;
                    for (int i = 0; i < 6; i++) s_planes[i].distance += extrude;

                    Light sun = RenderSettings.sun;
                    // Shadow slack applies only for an active sun that casts shadows; otherwise
                    // the direction defaults to down and HasSun stays false.
                    s_hasSun = sun != null && sun.isActiveAndEnabled && sun.shadows != LightShadows.None;
                    s_sunDir = s_hasSun ? sun.transform.forward : Vector3.down;
                    s_shadowDist = QualitySettings.shadowDistance;
                    s_viewOk = true;
                }
            }

            camPos = s_camPos;
            camFwd = s_camFwd;
            return s_viewOk;
        }

        //   The caller has set Spheres/Count/Ver/Group: this adds the view, resets Done, enqueues and wakes.
        internal static void Post(Job job)
        {
            // The planes are copied element by element into the job's own array, so a View call in
            // a later frame does not change a job already queued.
            for (int i = 0; i < 6; i++) job.Planes[i] = s_planes[i];
            job.SunDir = s_sunDir;
            job.ShadowDistance = s_shadowDist;
            job.HasSun = s_hasSun;
            job.CamPos = s_camPos;
            job.CamFwd = s_camFwd;
            job.Done = false;
            EnsureThread();
            lock (s_lock) { s_in.Enqueue(job); }
            // If the worker is still draining, the event stays set and its next wait returns at
            // once, so a job enqueued during a drain is still picked up.
            s_wake.Set();
        }

        private static void EnsureThread()
        {
            if (s_thread != null) return;
            s_thread = new Thread(Loop);
            s_thread.IsBackground = true;
            s_thread.Name = "EBM instance cull";
            s_thread.Priority = System.Threading.ThreadPriority.BelowNormal;
            s_thread.Start();
        }

        private static void Loop()
        {
            for (;;)
            {
                // Each wake drains the whole queue, taking the lock once per job, so Post waits at
                // most for a single dequeue.
                s_wake.WaitOne();
                for (;;)
                {
                    Job job = null;
                    lock (s_lock)
                    {
                        if (s_in.Count > 0) job = s_in.Dequeue();
                    }
                    if (job == null) break;
                    long t0 = Stopwatch.GetTimestamp();
                    // A job whose test throws reports OutCount -1 instead of stopping the worker.
                    try { Run(job); } catch { job.OutCount = -1; }
                    Interlocked.Add(ref s_workerTicks, Stopwatch.GetTimestamp() - t0);
                    s_jobs++;
                    // Done is written last and is volatile; readers should see it true before
                    // using Out and OutCount.
                    job.Done = true;
                }
            }
        }

        private static void Run(Job job)
        {
            int n = job.Count;
            if (job.Out == null || job.Out.Length < n)
            {
                // Out is reused while it fits; otherwise it grows to the next power of two with a
                // floor of 8, e.g. 300 spheres give 512 slots.
                job.Out = new int[Mathf.Max(8, Mathf.NextPowerOfTwo(n))];
            }
            Plane[] planes = job.Planes;
            Vector4[] sph = job.Spheres;
            int[] outIdx = job.Out;
            // Shadow slack reaches 1.5 times the quality shadow distance, e.g. 150 m for a 100 m
            // setting, and is zero without a sun.
            float shadowMax = job.HasSun ? job.ShadowDistance * 1.5f : 0f;
            Vector3 sun = job.SunDir;
            int keep = 0;
            for (int ri = 0; ri < n; ri++)
            {
                Vector4 s = sph[ri];
                Vector3 c = new Vector3(s.x, s.y, s.z);
                bool in_ = true;
                for (int p = 0; p < 6; p++)
                {
                    float g = planes[p].GetDistanceToPoint(c);
                    // A plane whose inward normal points along the sun's travel gets slack in
                    // proportion, e.g. a dot of 0.5 with 150 m allows 75 m, so a sphere outside
                    // that plane can still be kept as a shadow caster.
                    float extra = shadowMax > 0f ? shadowMax * Mathf.Max(0f, Vector3.Dot(planes[p].normal, sun)) : 0f;
                    // Spheres hold the centre in x, y, z and the radius in w; a sphere is dropped
                    // only when it lies wholly beyond some plane after slack, and the first such
                    // plane ends its test.
                    if (g + extra < -s.w) { in_ = false; break; }
                }
                if (in_) outIdx[keep++] = ri;
            }
            job.OutCount = keep;
        }

        /// <summary>
        /// One cull request: the caller fills Spheres, Count, Ver and Group, Post fills the view
        /// fields, and the worker fills Out and OutCount.
        /// </summary>
        internal sealed class Job
        {
            public ZoneInstanceGroup Group;
            public Plane[] Planes = new Plane[6];
            public Vector4[] Spheres;
            public int Count;
            public int Ver;
            public Vector3 SunDir;
            public float ShadowDistance;
            public bool HasSun;
            public int[] Out;
            public int OutCount;
            public Vector3 CamPos;
            public Vector3 CamFwd;
            public volatile bool Done;
        }

        private static readonly Queue<Job> s_in = new Queue<Job>();
        private static readonly object s_lock = new object();
        /// <summary>
        /// Auto-reset, so one Set releases a single wait and then clears itself.
        /// </summary>
        private static readonly AutoResetEvent s_wake = new AutoResetEvent(false);
        private static int s_frame = -1;
        private static readonly Plane[] s_planes = new Plane[6];
    }
}
