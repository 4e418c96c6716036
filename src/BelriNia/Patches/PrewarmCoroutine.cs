using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using BelriNia.EasyBake;

namespace BelriNia.Patches
{
    // Warms every eligible prefab once during loading: instantiate at (0, -1000, 0) with network
    // init off, deactivate, destroy. Batches end at PrefabsPerFrame prefabs or FrameBudgetMs of
    // wall time, whichever comes first. Names in SkipNameContains, prefabs over MaxTransformCount
    // nodes and prefabs listed in the slow-skip file are never instantiated; a prefab slower than
    // SlowInstantiateThresholdMs is added to that file so later sessions skip it.
    internal static class PrewarmCoroutine
    {
        // Components whose Awake claims global state (a player, a creature, a vehicle).
        private static readonly HashSet<string> s_stateful = new HashSet<string>
        {
            "Player", "Character", "Humanoid", "MonsterAI", "BaseAI", "Tameable", "Ship", "Vagon"
        };

        internal static IEnumerator Run(List<GameObject> prefabs, PrewarmOptions o,
            Action<string> info, Action<string> warn, Action<string> debug)
        {
            if (prefabs == null || o == null) yield break;
            HashSet<string> slow = ReadSlow(o.PersistSlowSkipPath);
            List<string> tokens = new List<string>();
            foreach (string t in (o.SkipNameContains ?? "").Split(','))
                if (t.Trim().Length > 0) tokens.Add(t.Trim().ToLowerInvariant());
            // A copy: the scene's list may change between frames.
            List<GameObject> todo = new List<GameObject>(prefabs);
            int warmed = 0, byName = 0, bySlowList = 0, bySize = 0, byState = 0, ineligible = 0, frames = 1, inFrame = 0;
            double worstMs = 0;
            string worst = "-";
            Stopwatch all = Stopwatch.StartNew(), frame = Stopwatch.StartNew();
            Vector3 hidden = new Vector3(0f, -1000f, 0f);
            foreach (GameObject prefab in todo)
            {
                if (prefab == null) continue;
                if (o.Eligible != null && !o.Eligible(prefab)) { ineligible++; continue; }
                string name = prefab.name;
                string lower = name.ToLowerInvariant();
                if (tokens.Exists(t => lower.Contains(t))) { byName++; continue; }
                if (slow.Contains(name)) { bySlowList++; continue; }
                if (o.MaxTransformCount > 0 && CountNodes(prefab.transform, o.MaxTransformCount) > o.MaxTransformCount) { bySize++; continue; }
                if (o.SkipStatefulComponents && Stateful(prefab)) { byState++; continue; }

                long t0 = Stopwatch.GetTimestamp();
                // Network init off, so no ZDO is made for the throwaway copy.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    GameObject go = UnityEngine.Object.Instantiate(prefab, hidden, Quaternion.identity);
                    go.SetActive(false);
                    UnityEngine.Object.Destroy(go);
                }
                finally { ZNetView.m_forceDisableInit = false; }
                double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                warmed++;
                if (ms > worstMs) { worstMs = ms; worst = name; }
                if (o.Verbose) debug("[Prewarm] " + name + " " + ms.ToString("0.00") + " ms");
                if (o.SlowInstantiateThresholdMs > 0f && ms > o.SlowInstantiateThresholdMs)
                {
                    warn("[Prewarm] " + name + " took " + ms.ToString("0") + " ms to instantiate; later sessions skip it (delete its line in "
                        + o.PersistSlowSkipPath + " to try again)");
                    AppendSlow(o.PersistSlowSkipPath, name);
                }
                inFrame++;
                if (inFrame >= Math.Max(1, o.PrefabsPerFrame) || frame.Elapsed.TotalMilliseconds >= o.FrameBudgetMs)
                {
                    inFrame = 0;
                    frames++;
                    yield return null;
                    frame.Reset(); frame.Start();
                }
            }
            info(string.Format("[Prewarm] warmed {0} prefab(s) in {1:0} ms over {2} frame(s), worst {3} {4:0.0} ms; skipped: {5} by name, {6} slow last time, {7} too large, {8} stateful, {9} not eligible",
                warmed, all.Elapsed.TotalMilliseconds, frames, worst, worstMs, byName, bySlowList, bySize, byState, ineligible));
        }

        // Counts nodes, stopping once past the cap.
        private static int CountNodes(Transform t, int cap)
        {
            int n = 1;
            for (int i = 0; i < t.childCount && n <= cap; i++) n += CountNodes(t.GetChild(i), cap - n);
            return n;
        }

        private static bool Stateful(GameObject prefab)
        {
            foreach (MonoBehaviour b in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                for (Type t = b != null ? b.GetType() : null; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    if (s_stateful.Contains(t.Name)) return true;
            return false;
        }

        private static HashSet<string> ReadSlow(string path)
        {
            HashSet<string> set = new HashSet<string>();
            try
            {
                if (path != null && File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                        if (line.Trim().Length > 0 && !line.StartsWith("#")) set.Add(line.Trim());
            }
            catch (Exception e) { EasyBakeLog.Debug("[Prewarm] could not read the slow-skip list: " + e.Message); }
            return set;
        }

        private static void AppendSlow(string path, string name)
        {
            try
            {
                if (path == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, name + Environment.NewLine);
            }
            catch (Exception e) { EasyBakeLog.Debug("[Prewarm] could not write the slow-skip list: " + e.Message); }
        }
    }
}
