using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Destroy time-slice.
    //
    // The vanilla removal pass ZNetScene.RemoveObjects(near, distant) walks every loaded instance each
    // call and destroys whatever it does not find in the current lists. This class replaces that body:
    // it earmarks the listed ZDOs, collects the instances that were not earmarked (from the sector
    // mirror when it is usable, otherwise by a full walk), puts them on its own destroy queues and
    // drains those queues under a time budget and a count cap.
    //
    // _inQueue mirrors the contents of the two queues so that a ZDO is never queued twice.
    // (Do not store the near list: RemoveObjects rebuilds it every call.)

    internal static class DestroyTimeSlicer
    {
        /// <summary>
        /// Compares ZDOs by reference and hashes by object identity, ignoring any Equals or
        /// GetHashCode that ZDO defines, so s_held tracks one ZDO object. ReleaseHeld's Uid check
        /// catches that object carrying a different uid.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<ZDO>
        {
            internal static readonly RefEq Instance = new RefEq();
            public bool Equals(ZDO a, ZDO b) { return ReferenceEquals(a, b); }
            public int GetHashCode(ZDO z) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(z); }
        }
        /// <summary>
        /// _destroyQueue holds loose objects and _solidQueue solid and terrain ones, drained after
        /// the loose queue; _destroyNow holds movers destroyed later in the same Run call.
        /// </summary>
        private static readonly Queue<ZDO> _destroyQueue = new Queue<ZDO>();
        private static readonly Queue<ZDO> _solidQueue = new Queue<ZDO>();
        private static readonly List<ZDO> _destroyNow = new List<ZDO>(64);
        // Queued-ZDO set. Holds every ZDO in the two queues and nothing else.
        private static readonly HashSet<ZDO> _inQueue = new HashSet<ZDO>();

        private const float IdleScanHz = 10f;
        private static Vector2s s_idleZone = new Vector2s(short.MinValue, short.MinValue);
        private static float s_nextIdleScan;
        private static bool s_idleSaid;
        private static bool s_orderSaid;
        private static long s_cIdleGated, s_cMovers;
        /// <summary>
        /// Client only: false on a dedicated server or when there is no ZNet.
        /// </summary>
        private static bool IdleScanOn
        {
            get
            {
                return BelriNiaPlugin.RemovalIdleScanLimit != null
                    && BelriNiaPlugin.RemovalIdleScanLimit.Value
                    && ZNet.instance != null && !ZNet.instance.IsDedicated();
            }
        }
        private static bool OrderedOn
        {
            get
            {
                return BelriNiaPlugin.DestroyMoversFirst != null
                    && BelriNiaPlugin.DestroyMoversFirst.Value
                    && ZNet.instance != null && !ZNet.instance.IsDedicated();
            }
        }
        internal static bool RemovalPassOn
        {
            get
            {
                return BelriNiaPlugin.DestroyTimeSliceEnabled != null
                    && BelriNiaPlugin.DestroyTimeSliceEnabled.Value;
            }
        }
        internal static bool ScannedThisZone
        {
            get
            {
                Vector2s zone = CurrentZone();
                return zone.x == s_idleZone.x && zone.y == s_idleZone.y;
            }
        }
        internal static bool IdleScanDue { get { return Time.unscaledTime >= s_nextIdleScan; } }
        
        // With the removal order on, objects that move by themselves are destroyed in this call,
        // solid and terrain objects go to the second queue, everything else to the first one.
        private static void Enqueue(Dictionary<ZDO, ZNetView> instances, ZDO zdo)
        {
            if (!OrderedOn)
            {
                _destroyQueue.Enqueue(zdo);
                return;
            }
            if (!s_orderSaid)
            {
                s_orderSaid = true;
                EasyBakeLog.Info("[DTS] removal order on: objects that move themselves go in the frame"
                    + " they leave, loose objects before solid ones");
            }
            ZNetView view;
            // A ZDO without a live view cannot count as a mover and is queued by its type.
            if (instances.TryGetValue(zdo, out view) && view != null && IsMover(view))
            {
                _destroyNow.Add(zdo);
                return;
            }
            if (zdo.Type == ZDO.ObjectType.Solid || zdo.Type == ZDO.ObjectType.Terrain)
            {
                _solidQueue.Enqueue(zdo);
                return;
            }
            _destroyQueue.Enqueue(zdo);
        }
        // A character moves every frame; a dynamic rigidbody drifts while it settles. Those must not
        // wait on the queue.
        private static bool IsMover(ZNetView view)
        {
            if (view.GetComponent<Character>() != null)
            {
                return true;
            }
            Rigidbody body = view.GetComponent<Rigidbody>();
            // A kinematic rigidbody moves only when set from code, so it does not count as a
            // mover.
            return body != null && !body.isKinematic;
        }

        // Remove hysteresis: a persistent, non-moving object that left the lists but is still within
        // one ring beyond the near simulation distance waits in s_held instead of the queue. It is
        // dropped from the hold when it comes back into the lists, and released to the queue when it
        // moves farther away or the hold times out.
        private struct Held
        {
            public float Since;
            public ZDOID Uid;
            public int Prefab;
        }
        private static readonly Dictionary<ZDO, Held> s_held =
            new Dictionary<ZDO, Held>(RefEq.Instance);
        private static bool s_holdBroken;

        // Any exception in the hold turns it off for the session and logs once.
        private static void HoldFailed(Exception e)
        {
            if (!s_holdBroken)
            {
                EasyBakeLog.Warn("[DTS] RemoveHysteresis turned off for this session after an error ("
                    + e.GetType().Name + ": " + e.Message
                    + "); held objects go back to the normal removal");
            }
            // s_holdBroken is never cleared, not even by Reset, so the hold stays off until
            // restart.
            s_holdBroken = true;
            // Cleared entries are not queued here; with s_held empty they return to ordinary
            // collection on later calls.
            s_held.Clear();
        }
        private static readonly StringBuilder s_goneNames = new StringBuilder(160);
        private static readonly List<ZDO> s_heldScratch = new List<ZDO>(256);
        private static int s_goneNamed;
        private static long s_qMiss;
        private static long s_hHeldQueued, s_hRefusedQueued;
        private static float s_nextHoldCheck;
        private static long s_hNew, s_hBack, s_hByDist, s_hByTime, s_hGone;
        private static int s_hPeak;
        private static bool s_dequeuedSolid;

        private static void NoteGone(int prefab, bool uidReset)
        {
            if (s_goneNamed >= 5)
            {
                return;
            }
            s_goneNamed++;
            s_goneNames.Append(s_goneNamed > 1 ? ", " : "")
                .Append("prefab ").Append(prefab)
                .Append(uidReset ? " (uid reset)" : " (instance gone)");
        }
        private static bool HoldOn
        {
            get
            {
                return !s_holdBroken
                    && BelriNiaPlugin.RemoveHysteresis != null
                    && BelriNiaPlugin.RemoveHysteresis.Value
                    && ZNet.instance != null && !ZNet.instance.IsDedicated();
            }
        }
        private static float HoldSeconds
        {
            get
            {
                if (BelriNiaPlugin.RemoveHysteresisSeconds == null)
                {
                    return 30f;
                }
                return BelriNiaPlugin.RemoveHysteresisSeconds.Value;
            }
        }
        /// <summary>
        /// Lets Run pass the idle gates at most once a second while something is held.
        /// </summary>
        private static bool HoldDue
        {
            get { return s_held.Count > 0 && Time.unscaledTime >= s_nextHoldCheck; }
        }
        /// <summary>
        /// Chebyshev distance in sectors: here (10,10) and sector (12,7) give max(2, 3) = 3.
        /// </summary>
        private static int RingDist(ZDO zdo, Vector2s here)
        {
            Vector2s sector = zdo.GetSector();
            return Mathf.Max(Mathf.Abs(sector.x - here.x), Mathf.Abs(sector.y - here.y));
        }
        // Only persistent objects that neither move by themselves nor are driven by AI or a synced transform.
        private static bool HoldEligible(ZNetView view, ZDO zdo)
        {
            if (view == null || !zdo.Persistent)
            {
                return false;
            }
            if (IsMover(view))
            {
                return false;
            }
            return view.GetComponent<BaseAI>() == null && view.GetComponent<ZSyncTransform>() == null;
        }
        private static bool TryHold(Dictionary<ZDO, ZNetView> instances, ZDO zdo, Vector2s here, int holdRing, float now)
        {
            try
            {
                if (s_holdBroken)
                {
                    return false;
                }
                // A queued ZDO is never held, which keeps held and queued disjoint.
                if (_inQueue.Contains(zdo))
                {
                    s_hRefusedQueued++;
                    return false;
                }
                // Beyond holdRing (the near distance + 1) an object is not held and the caller
                // queues it.
                if (RingDist(zdo, here) > holdRing)
                {
                    return false;
                }
                ZNetView view;
                if (!instances.TryGetValue(zdo, out view) || !HoldEligible(view, zdo))
                {
                    return false;
                }
                // Uid and Prefab are kept so ReleaseHeld can detect a ZDO now carrying another uid
                // and name the prefab in the log.
                s_held[zdo] = new Held { Since = now, Uid = zdo.m_uid, Prefab = zdo.GetPrefab() };
                s_hNew++;
                if (s_held.Count > s_hPeak)
                {
                    s_hPeak = s_held.Count;
                }
                return true;
            }
            catch (Exception e)
            {
                // After a failure the hold is off for the session; returning false makes the
                // caller queue the ZDO as usual.
                HoldFailed(e);
                return false;
            }
        }
        // Drops held entries whose instance is gone or whose uid changed, drops those stamped again this
        // call (back in the lists), and queues those that moved out of the hold ring, timed out, or all
        // of them when releaseAll is set. Returns the number queued.
        private static int ReleaseHeld(Dictionary<ZDO, ZNetView> instances, byte frameMark, Vector2s here, int holdRing, float now, bool releaseAll)
        {
            if (s_held.Count == 0)
            {
                return 0;
            }
            int queued = 0;
            float holdSeconds = HoldSeconds;
            s_heldScratch.Clear();
            // The keys are copied first because entries are removed inside the loop, and a
            // Dictionary must not change while it is enumerated.
            foreach (KeyValuePair<ZDO, Held> entry in s_held)
            {
                s_heldScratch.Add(entry.Key);
            }
            for (int i = 0; i < s_heldScratch.Count; i++)
            {
                ZDO zdo = s_heldScratch[i];
                Held held = s_held[zdo];
                ZNetView view;
                // A changed m_uid means this ZDO object now stands for another object; a missing
                // or null view means the instance went away outside this class. Either way the
                // entry is dropped without queueing.
                if (zdo.m_uid != held.Uid || !instances.TryGetValue(zdo, out view) || view == null)
                {
                    s_held.Remove(zdo);
                    s_hGone++;
                    NoteGone(held.Prefab, zdo.m_uid != held.Uid);
                    continue;
                }
                // This is only counted. Held and queued are kept disjoint, and the census reports
                // the count.
                if (_inQueue.Contains(zdo))
                {
                    s_hHeldQueued++;
                }
                // Stamped in this call: the object is back in the lists, so it leaves the hold and
                // is not destroyed.
                if (zdo.TempRemoveEarmark == frameMark)
                {
                    s_held.Remove(zdo);
                    s_hBack++;
                    continue;
                }
                bool byDist = RingDist(zdo, here) > holdRing;
                // Example: an object held at 100 s with a 30 s hold is released by time at 130 s
                // or later.
                bool byTime = now - held.Since >= holdSeconds;
                if (releaseAll || byDist || byTime)
                {
                    s_held.Remove(zdo);
                    if (byDist)
                    {
                        s_hByDist++;
                    }
                    else
                    {
                        s_hByTime++;
                    }
                    // _inQueue.Add refuses a ZDO that is already queued, so nothing is queued
                    // twice.
                    if (_inQueue.Add(zdo))
                    {
                        // Enqueue can route a released ZDO to _destroyNow; Run destroys those
                        // after collection in this same call.
                        Enqueue(instances, zdo);
                        queued++;
                    }
                }
            }
            s_heldScratch.Clear();
            return queued;
        }
        // Loose objects first, then solid ones.
        private static bool TryDequeue(out ZDO zdo)
        {
            // s_dequeuedSolid tells the caller which queue the last ZDO came from, for the loose
            // and solid counts LearnCost uses.
            if (_destroyQueue.Count > 0)
            {
                zdo = _destroyQueue.Dequeue();
                s_dequeuedSolid = false;
                return true;
            }
            if (_solidQueue.Count > 0)
            {
                zdo = _solidQueue.Dequeue();
                s_dequeuedSolid = true;
                return true;
            }
            zdo = null;
            return false;
        }
        private static long s_cCalls, s_cGated, s_cIndex, s_cFull, s_cEarmarked, s_cWalked, s_cTicks, s_cWorst;
        private static float s_cSayAt;
        private static int s_lastDrainCount, s_lastDrainFrame;
        private static int s_cPostDrainFrames, s_cCapped, s_cArrivalDrained;
        private static float s_cPostDrainSum, s_cPostDrainWorst;

        // Drain budget adjustments:
        //  - DestroyArrivalDrain: while the local player is missing on a client or teleporting, the
        //    budget rises to at least 8 ms; otherwise the count cap is 256. The frame after a drain is
        //    measured.
        //  - DestroyCostCap: the destroys per drain use the learned cost (frame ms minus a queue-free
        //    baseline over the destroys that ran; separate for loose and solid objects), with a floor
        //    of queue/600. The arrival budget applies only while the loading screen covers the frame.
        //  - one debug line per drained queue with the instance curve, queue peak, worst frame and
        //    the learned costs.
        private const float PlayTargetMs = 4f, CoveredTargetMs = 25f;
        private static float s_baseMs = 16f;
        private static float s_costLooseMs = 0.25f, s_costSolidMs = 0.6f;
        private static bool s_curveOn;
        private static float s_curveStart, s_curveNext;
        private static int s_curvePeak;
        private static float s_curveWorst;
        private static readonly StringBuilder s_curve = new StringBuilder(256);
        private static bool CostCapOn
        {
            get { return BelriNiaPlugin.DestroyCostCap != null && BelriNiaPlugin.DestroyCostCap.Value; }
        }
        private static bool ScreenCovered()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_loadingScreen == null)
            {
                return true;
            }
            return hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha >= 0.99f;
        }
        // queue-free baseline (EMA 5%); frames of 250 ms or more are ignored
        private static void NoteBaseline(float ms)
        {
            // Example: a 16 ms baseline and a 20 ms frame give 16 * 0.95 + 20 * 0.05 = 16.2 ms.
            if (ms > 0f && ms < 250f)
            {
                s_baseMs = s_baseMs * 0.95f + ms * 0.05f;
            }
        }
        // the frame after a drain minus baseline over the destroys that ran that frame
        private static void LearnCost(float frameMs)
        {
            // Example: a 20 ms frame over a 16 ms baseline after 8 loose destroys gives 0.5 ms
            // each, and the loose cost moves from 0.25 to 0.25 * 0.8 + 0.5 * 0.2 = 0.3 ms.
            int n = s_lastLoose + s_lastSolid;
            if (n <= 0)
            {
                return;
            }
            float per = Mathf.Max(0f, frameMs - s_baseMs) / n;
            // A mixed drain teaches nothing, because its time cannot be split between the two
            // kinds.
            if (s_lastSolid == 0)
            {
                s_costLooseMs = s_costLooseMs * 0.8f + per * 0.2f;
            }
            else if (s_lastLoose == 0)
            {
                s_costSolidMs = s_costSolidMs * 0.8f + per * 0.2f;
            }
        }
        /// <summary>
        /// Example: in play, 4 ms / 0.25 ms gives 16; under the loading screen with only solids
        /// left, 25 / 0.6 gives 41. With 30,000 queued the floor is 50, so 50 is used. A cost of
        /// 0.001 ms or less gives 512, and the result is always within 1..512.
        /// </summary>
        private static int CostCount(bool covered)
        {
            float target = covered ? CoveredTargetMs : PlayTargetMs;
            float per = _destroyQueue.Count > 0 ? s_costLooseMs : s_costSolidMs;
            int byCost = per > 0.001f ? Mathf.FloorToInt(target / per) : 512;
            int total = _destroyQueue.Count + _solidQueue.Count;
            int floor = Mathf.Max(16, total / 600);   // queue/600, i.e. a big drain in about 10 s at 60 Hz
            int count = Mathf.Max(byCost, floor);
            return Mathf.Clamp(count, 1, 512);
        }
        // one line per drained queue: the instance count once a second plus the learned costs
        private static void DrainCurveTick(int instances)
        {
            // Starts only at 200 or more queued. The sample string stops growing past 900
            // characters, and the line is written when the queue is empty.
            int left = _destroyQueue.Count + _solidQueue.Count;
            float now = Time.unscaledTime;
            if (!s_curveOn)
            {
                if (left < 200)
                {
                    return;
                }
                s_curveOn = true;
                s_curveStart = now;
                s_curveNext = now + 1f;
                s_curvePeak = left;
                s_curveWorst = 0f;
                s_curve.Length = 0;
                s_curve.Append(instances.ToString("N0"));
                return;
            }
            if (left > s_curvePeak)
            {
                s_curvePeak = left;
            }
            float ft = Time.unscaledDeltaTime * 1000f;
            if (ft > s_curveWorst)
            {
                s_curveWorst = ft;
            }
            if (now >= s_curveNext && s_curve.Length < 900)
            {
                s_curveNext = now + 1f;
                s_curve.Append(" > ").Append(instances.ToString("N0"));
            }
            if (left > 0)
            {
                return;
            }
            s_curveOn = false;
            if (EasyBakeLog.DebugOn())
            {
                EasyBakeLog.Debug(string.Format(
                    "[DTS] drain curve: instances {0} (each 1 s) in {1:0.0} s; queue peak {2:N0}; "
                    + "worst frame during it {3:0} ms; ",
                    s_curve, now - s_curveStart, s_curvePeak, s_curveWorst)
                    + string.Format(
                    "learned end-of-frame cost per destroy: loose {0:0} us, solid {1:0} us (baseline frame {2:0.0} ms){3}",
                    s_costLooseMs * 1000f, s_costSolidMs * 1000f, s_baseMs,
                    CostCapOn ? "" : "; DestroyCostCap off"));
            }
        }
        /// <summary>
        /// Returns false with no side effects when the instance is gone or its view is null. A
        /// persistent ZDO, or one owned elsewhere, keeps its ZDO and only its GameObject goes. The
        /// mirror and instances are updated so later passes do not see the object.
        /// </summary>
        private static bool DestroyOne(Dictionary<ZDO, ZNetView> instances, ZDO zdo)
        {
            ZNetView view;
            if (!instances.TryGetValue(zdo, out view) || view == null)
            {
                return false;
            }
            view.ResetZDO();
            EbmTrace.Step("cds destroy", view.gameObject.GetInstanceID(), view.gameObject.name);
            // Unity destroys the GameObject at the end of the frame, which is the cost LearnCost
            // measures in the next frame.
            UnityEngine.Object.Destroy(view.gameObject);
            if (!zdo.Persistent && zdo.IsOwner() && ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
            SectorInstanceMirror.OnInstanceRemoved(zdo);
            instances.Remove(zdo);
            return true;
        }
        private static Vector2s CurrentZone()
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return new Vector2s(0, 0);
            }
            return EbmZones.Of(net.GetReferencePosition());
        }
        internal static bool Pending
        {
            get { return _destroyQueue.Count > 0 || _solidQueue.Count > 0; }
        }
        private static bool ArrivalDrainOn
        {
            get
            {
                return BelriNiaPlugin.DestroyArrivalDrain != null
                    && BelriNiaPlugin.DestroyArrivalDrain.Value;
            }
        }
        private static bool LeanOn
        {
            get
            {
                return BelriNiaPlugin.DestroyLeanEarmark != null
                    && BelriNiaPlugin.DestroyLeanEarmark.Value;
            }
        }
        private static int s_lastLoose, s_lastSolid, s_drainLoose, s_drainSolid;
        // Batch detach for heightmap touchers: up to 32 dequeued objects are detached in one call and
        // then destroyed, repeated while the budget and the cap allow.
        private static readonly List<ZDO> s_batch = new List<ZDO>(512);
        private static readonly List<bool> s_batchSolid = new List<bool>(512);
        private static readonly Stopwatch _sw = new Stopwatch();
        private static readonly List<Vector2s> _leavingSectors = new List<Vector2s>();
        private static readonly List<Vector2s> _bandSectors = new List<Vector2s>();
        private static long s_cSpared;
        private static long s_cBand;
        private static bool s_bandSaid;
        private static bool s_leanTick;
        private static Vector2s s_leanHere;
        private static int s_leanRing;
        private static long s_cLean;
        private static bool s_leanRefused;
        private static int s_leanChecks;
        private static Vector2s s_lastCheckZone = new Vector2s(int.MinValue, int.MinValue);
        private static float s_nextLeanCheck;
        private static long s_cChecks;
        private static readonly HashSet<ZDO> s_ownDistant = new HashSet<ZDO>();

        // Band sweep: objects in sectors inside the ring but outside the near area are queued on the
        // index pass instead of waiting for the next full walk.
        private static bool BandSweepOn
        {
            get
            {
                return BelriNiaPlugin.DestroyDistantBandSweep != null
                    && BelriNiaPlugin.DestroyDistantBandSweep.Value;
            }
        }
        /// <summary>
        /// Ring 0 is always near and anything past NearSimulationDistance never is. Between those,
        /// classic mode takes the whole square; otherwise ZoneSystem.ZonesWithinRadius decides, and
        /// a missing ZoneSystem counts as near.
        /// </summary>
        private static bool InNearArea(Vector2s sector, Vector2s here, SimulationDistance sd)
        {
            int ring = Mathf.Max(Mathf.Abs(sector.x - here.x), Mathf.Abs(sector.y - here.y));
            if (ring == 0)
            {
                return true;
            }
            if (ring > sd.NearSimulationDistance)
            {
                return false;
            }
            return sd.IsClassic || ZoneSystem.instance == null
                || ZoneSystem.instance.ZonesWithinRadius(here, sector, sd.NearSimulationDistance, false);
        }
        private static bool InRing(ZDO zdo)
        {
            Vector2s sector = zdo.GetSector();
            return Mathf.Abs(sector.x - s_leanHere.x) <= s_leanRing
                && Mathf.Abs(sector.y - s_leanHere.y) <= s_leanRing;
        }

        // Lean check: returns true when the lean pass must not run. A ZDO outside the ring in the
        // vanilla prefix of the near list, or in the distant list without being one of EBM's own
        // distant entries, means another mod keeps it alive; the lean pass is then refused for the
        // session and the vanilla stamp is used.
        private static bool ForeignKeepalive(List<ZDO> near, int vanillaNear,
            List<ZDO> distant)
        {
            // Every foreign ZDO is counted, but only the first five are named in the warning.
            int foreign = 0;
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < vanillaNear; i++)
            {
                ZDO zdo = near[i];
                if (zdo != null && !InRing(zdo))
                {
                    ++foreign;
                    if (foreign <= 5)
                    {
                        GameObject prefab = ZNetScene.instance != null
                            ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                        names.Append(foreign > 1 ? ", " : "")
                            .Append(prefab != null ? prefab.name : zdo.GetPrefab().ToString());
                    }
                }
            }
            if (distant != null)
            {
                // EBM's own distant entries are not foreign.
                s_ownDistant.Clear();
                // The own-entry set is rebuilt from EbmDistantPrefabs.Cached on every check.
                foreach (ZDO zdo in EbmDistantPrefabs.Cached)
                {
                    if (zdo != null)
                    {
                        s_ownDistant.Add(zdo);
                    }
                }
                for (int i = 0; i < distant.Count; i++)
                {
                    ZDO zdo = distant[i];
                    if (zdo != null && !InRing(zdo) && !s_ownDistant.Contains(zdo))
                    {
                        ++foreign;
                        if (foreign <= 5)
                        {
                            GameObject prefab = ZNetScene.instance != null
                                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                            names.Append(foreign > 1 ? ", " : "")
                                .Append(prefab != null ? prefab.name : zdo.GetPrefab().ToString())
                                .Append(" (distant list)");
                        }
                    }
                }
            }
            if (foreign == 0)
            {
                return false;
            }
            s_leanRefused = true;
            EasyBakeLog.Warn(string.Format(
                "[DTS] DestroyLeanEarmark refused for this session: {0} ZDO(s) outside the ring are in the near list before EBM's keepalive (another mod keeps them alive: {1})."
                + " The vanilla stamp is used instead, so nothing of theirs is destroyed.",
                foreign, names));
            return true;
        }

        private static void CensusEnd(long t0)
        {
            long dt = Stopwatch.GetTimestamp() - t0;
            s_cTicks += dt;
            if (dt > s_cWorst)
            {
                s_cWorst = dt;
            }
            // Counters reset only when a report is written, so with debug logging off they keep
            // adding up across windows.
            if (Time.unscaledTime < s_cSayAt || !EasyBakeLog.DebugOn())
            {
                return;
            }
            s_cSayAt = Time.unscaledTime + 30f;
            double ms = 1000.0 / Stopwatch.Frequency;
            // At least 1 avoids dividing by zero when every call was gated.
            long calls = Mathf.Max(1, (int)(s_cCalls - s_cGated));
            EasyBakeLog.Debug(string.Format(
                "[DTS] census 30 s: {0} RemoveObjects call(s), {1} skipped by the gate ({2} by the idle 10 Hz limit), {3} mover(s) destroyed in-frame; "
                + "of the rest {4} sector-diff ({5} lean, {6} foreign-keepalive check(s){7}) + {8} FULL walk(s); earmarked {9} ZDOs a call, walked {10} instances a full walk; "
                + "{11:0.000} ms a call, worst {12:0.00} ms, total {13:0.00} ms/s; {14} queued object(s) spared (stamped again while queued), {15} queued from the distant band (DestroyDistantBandSweep {16})",
                s_cCalls, s_cGated, s_cIdleGated, s_cMovers, s_cIndex, s_cLean, s_cChecks,
                s_leanRefused ? ", LEAN REFUSED" : "",
                s_cFull, s_cEarmarked / calls, s_cWalked / Mathf.Max(1, (int)s_cFull),
                s_cTicks * ms / Mathf.Max(1, (int)s_cCalls), s_cWorst * ms, s_cTicks * ms / 30.0, s_cSpared, s_cBand,
                BandSweepOn ? "on" : "off"));
            s_cIdleGated = 0;
            s_cMovers = 0;
            s_cSpared = 0;
            s_cBand = 0;

            if (HoldOn || s_hNew + s_hBack + s_hByDist + s_hByTime + s_hGone > 0)
            {
                EasyBakeLog.Debug(string.Format(
                    "[DTS] hysteresis 30 s (RemoveHysteresis {0}, Near + 1, {1:0} s): {2} held, {3} came back into the lists (re-creates saved), ",
                    HoldOn ? "on" : "off", HoldSeconds, s_hNew, s_hBack)
                    + string.Format(
                    "released {0} by distance + {1} by time (queued as before), {2} gone while held; holding {3} now, peak {4}; held while queued {5} (must be 0), holds refused as already queued {6}",
                    s_hByDist, s_hByTime, s_hGone, s_held.Count, s_hPeak, s_hHeldQueued, s_hRefusedQueued));
            }
            if (HoldOn || s_hGone > 0)
                if (s_goneNamed > 0)
                {
                    EasyBakeLog.Debug(string.Format("[DTS] hysteresis: gone while held, first {0}: {1} (prefab hashes)", s_goneNamed, s_goneNames));
                }
            s_goneNames.Length = 0;
            s_goneNamed = 0;
            s_hHeldQueued = 0;
            s_hRefusedQueued = 0;
            // Queue set check: the set must match the queued count and every dequeue must find its entry.
            int qLen = _destroyQueue.Count + _solidQueue.Count;
            if (s_qMiss > 0 || _inQueue.Count != qLen)
            {
                EasyBakeLog.Debug(string.Format(
                    "[DTS] queue set 30 s (1.2.495 count): {0} remove(s) missed (a ZDO reset while queued), set {1} vs queued {2}",
                    s_qMiss, _inQueue.Count, qLen));
            }
            s_qMiss = 0;
            s_hNew = s_hBack = s_hByDist = s_hByTime = s_hGone = 0;
            // The peak window restarts from the current hold size.
            s_hPeak = s_held.Count;
            if (ArrivalDrainOn && (s_cPostDrainFrames > 0 || s_cArrivalDrained > 0))
            {
                EasyBakeLog.Debug(HeightmapBulkDetach.TakeLine());
            }
            if (ArrivalDrainOn && (s_cPostDrainFrames > 0 || s_cArrivalDrained > 0))
            {
                EasyBakeLog.Debug(string.Format(
                    "[DTS] drains 30 s: {0} destroyed while arriving (8 ms budget), {1} drain(s) stopped at 256; the frame after a drain: {2} frame(s), avg {3:0.0} ms, worst {4:0.0} ms",
                    s_cArrivalDrained, s_cCapped, s_cPostDrainFrames,
                    s_cPostDrainFrames > 0 ? s_cPostDrainSum / s_cPostDrainFrames : 0f, s_cPostDrainWorst));
            }
            s_cPostDrainFrames = 0;
            s_cPostDrainSum = 0f;
            s_cPostDrainWorst = 0f;
            s_cCapped = 0;
            s_cArrivalDrained = 0;
            s_cLean = 0;
            s_cChecks = 0;
            s_cWorst = s_cTicks = s_cWalked = s_cEarmarked = s_cFull = s_cIndex = s_cGated = s_cCalls = 0;
        }

        /// <summary>
        /// Original removal body, bounded. Returns <c>true</c> if it handled the call (and the caller
        /// must skip the original), <c>false</c> if it must not touch the call (the instance dict is
        /// unavailable through reflection).
        /// </summary>
        public static bool Run(ZNetScene scene, List<ZDO> near, List<ZDO> distant, int vanillaNear = -1)
        {
            var instances = GetInstancesDict(scene);
            if (instances == null)
            {
                return false;
            }
            long t0 = Stopwatch.GetTimestamp();
            s_cCalls++;
            // Idle regime: nothing queued, no hold due and the same zone: the scan runs at most
            // 10 times a second; a zone change or queued work runs a call at once.
            Vector2s zone = CurrentZone();
            float now = Time.unscaledTime;
            // Gated calls still return true, so the original removal body is skipped for them as
            // well.
            if (!Pending && !HoldDue && IdleScanOn
                && zone.x == s_idleZone.x && zone.y == s_idleZone.y && now < s_nextIdleScan)
            {
                ++s_cGated;
                ++s_cIdleGated;
                if (!s_idleSaid)
                {
                    s_idleSaid = true;
                    EasyBakeLog.Info("[DTS] idle removal scan limit on: with nothing queued and the"
                        + " same zone, the removal scan runs at most 10 times a second");
                }
                CensusEnd(t0);
                return true;
            }
            // The zone and next scan time are taken only on calls that pass the idle gate; at 10
            // Hz scans are spaced 0.1 s apart.
            s_idleZone = zone;
            s_nextIdleScan = now + 1f / IdleScanHz;
            // The second gate is consulted only when nothing is queued and no hold check is due;
            // otherwise the work must run.
            if (!Pending && !HoldDue)
                if (ScanGate.Destroy.CanSkip(near.Count, distant.Count, instances.Count, CurrentZone()))
                {
                    s_cGated++;
                    CensusEnd(t0);
                    return true;
                }

            // The mark is the low byte of the frame count, so it repeats every 256 frames; frame
            // 1000 gives 1000 & 0xFF = 232. A ZDO counts as in the lists this call only when its
            // TempRemoveEarmark equals this value.
            byte frameMark = (byte)(Time.frameCount & 0xFF);

            // Queued objects get a different mark, so the collection below cannot queue them again.
            if (Pending)
            {
                // Queued ZDOs are restamped with frameMark + 1 (255 wraps to 0), which clears any
                // older mark equal to frameMark. After the list stamps below, a queued ZDO
                // carrying frameMark is therefore in the lists this call, and the drain spares
                // exactly those.
                byte mark = (byte)(frameMark + 1);
                foreach (ZDO zdo in _destroyQueue)
                {
                    zdo.TempRemoveEarmark = mark;
                }
                foreach (ZDO zdo in _solidQueue)
                {
                    zdo.TempRemoveEarmark = mark;
                }
            }
            // Held objects get the same different mark; ReleaseHeld decides about them.
            if (s_held.Count > 0)
            {
                // Held ZDOs get the same restamp. ReleaseHeld runs after the list stamps and reads
                // frameMark on a held ZDO as back in the lists.
                byte mark = (byte)(frameMark + 1);
                foreach (KeyValuePair<ZDO, Held> entry in s_held)
                {
                    entry.Key.TempRemoveEarmark = mark;
                }
            }
            // Spatial instance map: instead of walking the whole instance dict, visit only the loaded
            // sectors the mirror (SectorInstanceMirror) holds outside the simulation range.
            bool indexUsable = !EbmZones.Ring && SectorInstanceMirror.HasData
                && ZNet.instance != null && !SectorInstanceMirror.FullScanPending;
            // Lean pass: only the entries after the vanilla prefix of the near list are stamped, plus
            // EBM's own distant prefabs; ring objects are never queued while it runs.
            bool lean = LeanOn && indexUsable && vanillaNear >= 0 && vanillaNear <= near.Count;
            // These are set on every call, because ForeignKeepalive and the drain's InRing read
            // them. The ring is 0 when there is no ZNet.
            s_leanHere = CurrentZone();
            s_leanRing = ZNet.instance != null
                ? ZNet.instance.GetSyncedSimulationDistance().TotalSimulationDistance : 0;
            // s_leanRefused is never cleared, Reset included, so one refusal keeps the lean pass
            // off for the session.
            if (lean && s_leanRefused)
            {
                lean = false;
            }
            if (lean)
            {
                // The first five calls, every zone change and every 30 s.
                if (s_leanChecks < 5 || !s_leanHere.Equals(s_lastCheckZone)
                    || Time.unscaledTime >= s_nextLeanCheck)
                {
                    ++s_leanChecks;
                    s_lastCheckZone = s_leanHere;
                    s_nextLeanCheck = Time.unscaledTime + 30f;
                    s_cChecks++;
                    if (ForeignKeepalive(near, vanillaNear, distant))
                    {
                        lean = false;
                    }
                }
            }
            s_leanTick = lean;
            if (lean)
            {
                // Entries before vanillaNear are not stamped. ForeignKeepalive checks, on its
                // schedule, that none of them lies outside the ring, and objects inside the ring
                // are never queued or destroyed on this pass.
                for (int i = vanillaNear; i < near.Count; i++)
                {
                    near[i].TempRemoveEarmark = frameMark;
                }
                s_cEarmarked += near.Count - vanillaNear;
                s_cLean++;
                EbmDistantPrefabs.Stamp(frameMark);
            }
            else
            {
                for (int i = 0; i < near.Count; i++)
                {
                    near[i].TempRemoveEarmark = frameMark;
                }
                for (int i = 0; i < distant.Count; i++)
                {
                    distant[i].TempRemoveEarmark = frameMark;
                }
                s_cEarmarked += near.Count + distant.Count;
            }

            int added = 0;
            // No new holds are made on a lean pass; the release below then empties the hold.
            bool holding = HoldOn && !lean;
            Vector2s holdHere = CurrentZone();
            float holdNow = Time.unscaledTime;
            // One ring beyond the near simulation distance.
            int holdRing = ZNet.instance != null
                ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance + 1 : 0;
            // Release before collecting, so a held object is never both held and queued by this call.
            if (s_held.Count > 0)
            {
                // The non-short-circuit | just combines two bools. With releaseAll set, every
                // remaining held ZDO goes to the queue when the hold is switched off or a lean
                // pass runs, and those still within the hold ring are counted under s_hByTime. An
                // exception here turns the hold off through HoldFailed.
                try                 { ReleaseHeld(instances, frameMark, holdHere, holdRing, holdNow, !HoldOn | lean); }
                catch (Exception e) { HoldFailed(e); }
                s_nextHoldCheck = holdNow + 1f;
            }
            // fullScan true takes the sector-mirror path and false walks every instance. Ring
            // zones, an empty mirror or no ZNet send the call to the full walk.
            // ConsumeFullScanRequest is called only when the other conditions hold, and when it
            // returns true the call also does a full walk.
            bool fullScan = !EbmZones.Ring && SectorInstanceMirror.HasData && ZNet.instance != null
                && !SectorInstanceMirror.ConsumeFullScanRequest();
            if (fullScan)
            {
                s_cIndex++;
            }
            else
            {
                s_cFull++;
                s_cWalked += instances.Count;
            }
            if (fullScan)
            {
                _leavingSectors.Clear();
                Vector2s here = CurrentZone();
                SimulationDistance sd = ZNet.instance.GetSyncedSimulationDistance();
                int totalSd = sd.TotalSimulationDistance;
                bool sweep = BandSweepOn && !lean;
                _bandSectors.Clear();
                foreach (Vector2s sector in SectorInstanceMirror.Sectors)
                {
                    // Chebyshev test: with here at (10,10) and a total distance of 4, sector
                    // (15,10) is a leaving sector and (13,12) is inside the ring.
                    if (Mathf.Abs(sector.x - here.x) > totalSd || Mathf.Abs(sector.y - here.y) > totalSd)
                    {
                        _leavingSectors.Add(sector);
                    }
                    else if (sweep && !InNearArea(sector, here, sd))
                    {
                        _bandSectors.Add(sector);
                    }
                }
                if (sweep && !s_bandSaid)
                {
                    s_bandSaid = true;
                    EasyBakeLog.Info("[DTS] DestroyDistantBandSweep on: ordinary objects left in the"
                        + " distant band (inside the ring, outside the near area) are queued for removal"
                        + " on the next pass, as the game does, instead of waiting for the next full walk");
                }
                // Objects left in the distant band (inside the ring, outside the near area).
                for (int b = 0; b < _bandSectors.Count; b++)
                {
                    HashSet<ZDO> zdos;
                    if (!SectorInstanceMirror.TryGetSectorZdos(_bandSectors[b], out zdos))
                    {
                        continue;
                    }
                    foreach (ZDO zdo in zdos)
                    {
                        // Held ZDOs are skipped here and handled only by ReleaseHeld.
                        if (zdo.TempRemoveEarmark == frameMark || s_held.ContainsKey(zdo))
                        {
                            continue;
                        }
                        if (holding && TryHold(instances, zdo, holdHere, holdRing, holdNow))
                        {
                            continue;
                        }
                        if (_inQueue.Add(zdo))
                        {
                            Enqueue(instances, zdo);
                            ++added;
                            s_cBand++;
                        }
                    }
                }
                // Sectors outside the ring.
                for (int i = 0; i < _leavingSectors.Count; i++)
                {
                    HashSet<ZDO> zdos;
                    if (!SectorInstanceMirror.TryGetSectorZdos(_leavingSectors[i], out zdos))
                    {
                        continue;
                    }
                    foreach (ZDO zdo in zdos)
                    {
                        if (zdo.TempRemoveEarmark == frameMark)
                        {
                            continue;
                        }
                        // The lean pass never queues ring objects.
                        if (lean && InRing(zdo))
                        {
                            continue;
                        }
                        if (s_held.ContainsKey(zdo))
                        {
                            continue;
                        }
                        if (holding && TryHold(instances, zdo, holdHere, holdRing, holdNow))
                        {
                            continue;
                        }
                        if (_inQueue.Add(zdo))
                        {
                            Enqueue(instances, zdo);
                            ++added;
                        }
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<ZDO, ZNetView> entry in instances)
                {
                    ZDO zdo = entry.Key;
                    if (zdo.TempRemoveEarmark == frameMark)
                    {
                        continue;
                    }
                    if (s_held.ContainsKey(zdo))
                    {
                        continue;
                    }
                    if (holding && TryHold(instances, zdo, holdHere, holdRing, holdNow))
                    {
                        continue;
                    }
                    if (_inQueue.Add(zdo))
                    {
                        Enqueue(instances, zdo);
                        ++added;
                    }
                }
            }
            ScanGate.Destroy.NoteScanFound(added);
            // Self-movers queued above go in this call, before the drain below.
            for (int i = 0; i < _destroyNow.Count; i++)
            {
                // Every _destroyNow entry was added to _inQueue before Enqueue routed it here
                // instead of to a queue, so it is removed now to keep the set equal to the queue
                // contents; a miss only increments s_qMiss. These destroys run after the
                // collection loops have ended, so DestroyOne's instances.Remove never happens
                // while instances is being enumerated.
                if (!_inQueue.Remove(_destroyNow[i]))
                {
                    s_qMiss++;
                }
                if (DestroyOne(instances, _destroyNow[i]))
                {
                    s_cMovers++;
                }
            }
            _destroyNow.Clear();

            // Drain: time budget from the config scaled by the performance profile; with the arrival
            // drain on, a raised budget while arriving and a count cap otherwise (or the learned cost
            // cap when DestroyCostCap is on).
            float budgetMs = BelriNiaPlugin.DestroyTimeSliceBudgetMs.Value * PerformanceProfile.Budget;
            int destroyed = 0;
            int spared = 0;
            bool arriving = false;
            int cap = int.MaxValue;
            if (ArrivalDrainOn)
            {
                Player lp = Player.m_localPlayer;
                // No local player on a client (not a dedicated server), or a teleporting player.
                arriving = (lp == null && ZNet.instance != null && !ZNet.instance.IsDedicated())
                    || (lp != null && lp.IsTeleporting());
                // With DestroyCostCap on, arrival counts only while the loading screen covers the
                // frame. ScreenCovered treats a missing Hud or loading screen as covered.
                if (CostCapOn && arriving && !ScreenCovered())
                {
                    arriving = false;
                }
                // While arriving the budget is at least 8 ms and there is no count cap unless
                // DestroyCostCap sets one below; otherwise a call destroys at most 256.
                if (arriving)
                {
                    budgetMs = Mathf.Max(budgetMs, 8f);
                }
                else
                {
                    cap = 256;
                }
                // In the frame after a drain, unscaledDeltaTime is the drain frame's length,
                // including the end-of-frame GameObject destruction, so that frame teaches the
                // per-destroy cost.
                if (s_lastDrainCount > 0 && Time.frameCount == s_lastDrainFrame + 1)
                {
                    float frameMs = Time.unscaledDeltaTime * 1000f;
                    s_cPostDrainFrames++;
                    s_cPostDrainSum += frameMs;
                    if (frameMs > s_cPostDrainWorst)
                    {
                        s_cPostDrainWorst = frameMs;
                    }
                    // LearnCost reads s_lastLoose and s_lastSolid from the previous call; they are
                    // only overwritten at the end of this call.
                    LearnCost(frameMs);
                }
                else if (Time.frameCount != s_lastDrainFrame)
                {
                    // unscaledDeltaTime of a new frame is the last completed frame's, i.e. a queue-free one
                    NoteBaseline(Time.unscaledDeltaTime * 1000f);
                }
                // Cleared so each drain is measured once; a drain in this call sets it again
                // below.
                s_lastDrainCount = 0;
                if (CostCapOn)
                {
                    cap = CostCount(arriving);
                }
            }
            DrainCurveTick(instances.Count);
            if (Pending)
            {
                EbmTrace.Step("cds batch begin",
                    _destroyQueue.Count + _solidQueue.Count, "frame " + Time.frameCount);
            }
            _sw.Restart();
            // Heightmap batch: pick up to 32, detach them in one call, destroy them,
            // continue while the budget and the cap allow.
            if (HeightmapBulkDetach.On)
            {
                int capHere = cap;
                bool done = false;
                while (!done && destroyed < capHere)
                {
                    s_batch.Clear();
                    s_batchSolid.Clear();
                    ZDO z;
                    // A batch never takes the total past the cap; with cap 256 and 250 destroyed,
                    // at most 6 are picked.
                    while (s_batch.Count < 32 && destroyed + s_batch.Count < capHere && TryDequeue(out z))
                    {
                        // Each dequeued ZDO leaves _inQueue at once, whether or not it is
                        // destroyed, so the set keeps matching the queues.
                        if (!_inQueue.Remove(z))
                        {
                            s_qMiss++;
                        }
                        // Stamped again while queued, or a ring object during the lean pass: spared.
                        if (z.TempRemoveEarmark != frameMark && !(lean && InRing(z)))
                        {
                            ZNetView nv;
                            // A ZDO whose instance is already gone is dropped here and counted as
                            // neither spared nor destroyed.
                            if (instances.TryGetValue(z, out nv) && nv != null)
                            {
                                s_batch.Add(z);
                                s_batchSolid.Add(s_dequeuedSolid);
                            }
                        }
                        else
                        {
                            ++spared;
                        }
                    }
                    if (s_batch.Count == 0)
                    {
                        break;
                    }
                    HeightmapBulkDetach.Detach(instances, s_batch);
                    for (int i = 0; i < s_batch.Count; i++)
                    {
                        if (DestroyOne(instances, s_batch[i]))
                        {
                            ++destroyed;
                            if (s_batchSolid[i])
                            {
                                s_drainSolid++;
                            }
                            else
                            {
                                s_drainLoose++;
                            }
                        }
                    }
                    // The time is checked once per batch, so a drain can run past the budget by up
                    // to one batch of 32.
                    if (_sw.Elapsed.TotalMilliseconds >= budgetMs)
                    {
                        done = true;
                    }
                }
                if (destroyed >= capHere)
                {
                    ++s_cCapped;
                }
                s_batch.Clear();
                s_batchSolid.Clear();
            }
            else
            {
                while (true)
                {
                    if (!TryDequeue(out var zdo))
                    {
                        break;
                    }
                    if (!_inQueue.Remove(zdo))
                    {
                        s_qMiss++;
                    }
                    // Stamped again while queued, or a ring object during the lean pass: spared.
                    if (zdo.TempRemoveEarmark == frameMark || (lean && InRing(zdo)))
                    {
                        ++spared;
                        continue;
                    }
                    bool wasSolid = s_dequeuedSolid;
                    if (!DestroyOne(instances, zdo))
                    {
                        continue;
                    }
                    ++destroyed;
                    if (wasSolid)
                    {
                        s_drainSolid++;
                    }
                    else
                    {
                        s_drainLoose++;
                    }
                    if (destroyed >= cap)
                    {
                        ++s_cCapped;
                        break;
                    }
                    // The stopwatch is read only every 32 destroys, so up to 31 destroys can run
                    // past the budget; the cap is checked after every destroy.
                    if ((destroyed & 31) == 0 && _sw.Elapsed.TotalMilliseconds >= budgetMs)
                    {
                        break;
                    }
                }
            }
            if (destroyed > 0)
            {
                EbmTrace.Step("cds batch end", destroyed,
                    string.Format(CultureInfo.InvariantCulture, "frame {0}, {1:0.0} ms, queue left {2} (GameObjects destroy at the end of this frame)",
                        Time.frameCount, _sw.Elapsed.TotalMilliseconds, _destroyQueue.Count + _solidQueue.Count));
                EbmTrace.NoteDestroyActivity();
                EbmTrace.Hf(7, destroyed);
            }
            if (destroyed > 0)
            {
                s_lastDrainCount = destroyed;
                s_lastDrainFrame = Time.frameCount;
                if (arriving)
                {
                    s_cArrivalDrained += destroyed;
                }
            }
            // These counts feed LearnCost in the next frame's call.
            s_lastLoose = s_drainLoose;
            s_lastSolid = s_drainSolid;
            s_drainLoose = s_drainSolid = 0;

            _destroyedSinceReport += destroyed;
            _reEarmarkSkippedSinceReport += spared;
            s_cSpared += spared;
            int q = _destroyQueue.Count + _solidQueue.Count;
            if (q > _peakQueueSinceReport)
            {
                _peakQueueSinceReport = q;
            }

            if (BelriNiaPlugin.DestroyTimeSliceVerbose.Value)
            {
                float t = Time.unscaledTime;
                if (t - _lastReportTime > 5f)
                {
                    // With nothing destroyed and nothing pending the window is not closed, so the
                    // next report covers all the time since the last one.
                    if (_destroyedSinceReport > 0 || Pending)
                    {
                        EasyBakeLog.Debug($"[DTS] destroyed={_destroyedSinceReport} " +
                                  $"skipped(re-earmark)={_reEarmarkSkippedSinceReport} " +
                                  $"queue-now={q} peak={_peakQueueSinceReport} " +
                                  $"in last {t - _lastReportTime:F1}s.");
                        _destroyedSinceReport = 0;
                        _reEarmarkSkippedSinceReport = 0;
                        _peakQueueSinceReport = q;   // new window peak = current count
                        _lastReportTime = t;
                    }
                }
            }

            CensusEnd(t0);
            return true;
        }

        /// <summary>
        /// Reset state on ZNetScene.Awake (called from the patch): clears the queues, the hold,
        /// the idle gate and the report counters.
        /// </summary>
        public static void Reset()
        {
            // The learned costs, the baseline, the census counters and the hold and lean refusals
            // are not reset, so they carry over into the next scene.
            _destroyQueue.Clear();
            _solidQueue.Clear();
            _destroyNow.Clear();
            _inQueue.Clear();
            // Held entries with ZDO keys would outlast the instances: drop them.
            s_held.Clear();
            s_idleZone = new Vector2s(short.MinValue, short.MinValue);
            s_nextIdleScan = 0f;
            _destroyedSinceReport = 0;
            _reEarmarkSkippedSinceReport = 0;
            _peakQueueSinceReport = 0;
            _lastReportTime = 0f;
        }

        /// <summary>
        /// Read <c>ZNetScene.m_instances</c> via reflection.
        /// </summary>
        /// <returns></returns>
        private static Dictionary<ZDO, ZNetView> GetInstancesDict(ZNetScene scene)
        {
            // The field is looked up only once; if it is missing, every call returns null and Run
            // lets the original removal run.
            if (!s_instancesFieldChecked)
            {
                s_instancesField = typeof(ZNetScene).GetField(
                    "m_instances",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                s_instancesFieldChecked = true;
                if (s_instancesField == null)
                {
                    EasyBakeLog.Warn("[DTS] ZNetScene.m_instances field not found via reflection — "
                              + "destroy time-slicing disabled (fail-open).");
                }
            }
            if (s_instancesField == null)
            {
                return null;
            }
            // as returns null when the field holds another type, and Run treats that the same way.
            return s_instancesField.GetValue(scene) as Dictionary<ZDO, ZNetView>;
        }

        private static FieldInfo s_instancesField;
        private static bool s_instancesFieldChecked;
        private static int _destroyedSinceReport;
        private static int _reEarmarkSkippedSinceReport;
        private static int _peakQueueSinceReport;
        private static float _lastReportTime;
    }
}
