/*
 * Removes the ClearCachedSupport subscriptions of every building piece in a batch of objects being
 * destroyed, with one delegate rebuild per terrain. Detach first groups the batch's WearNTear
 * components by the heightmap each is connected to. It reads and writes both private fields
 * through accessors that Resolve looks up once by name. For each heightmap it splits the
 * invocation list into kept and removed entries, writes back one combined delegate, and clears the
 * connected-heightmap field of the removed pieces. Counters gathered along the way are read and
 * reset by TakeLine.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace BelriNia.EasyBake;

/// <summary>
/// Vanilla heightmap-subscriber detach: pieces unsubscribing from their terrain one at a
/// time rebuild the terrain's subscriber delegate per removal (O(N^2)); removing all of a
/// batch's subscriptions in one rebuild per heightmap gives the same result without the O(N^2).
/// Field resolution failures leave the toggle doing nothing.
/// </summary>
internal static class HeightmapBulkDetach
{
    /// <summary>
    /// Ref accessors: calling one yields the field by reference, so the same call both reads and
    /// assigns the private field.
    /// </summary>
    private static HarmonyLib.AccessTools.FieldRef<WearNTear, Heightmap> s_hm;
    private static HarmonyLib.AccessTools.FieldRef<Heightmap, Action> s_ev;

    private static bool s_resolved, s_ok;

    internal static bool On => BelriNiaPlugin.DestroyHeightmapBulkDetach != null
                               && BelriNiaPlugin.DestroyHeightmapBulkDetach.Value;

    private static bool Resolve()
    {
        // The lookup runs once per process; a failure stays cached, so the toggle then does
        // nothing until restart.
        if (s_resolved) return s_ok;
        s_resolved = true;
        try
        {
            s_hm = AccessTools.FieldRefAccess<WearNTear, Heightmap>("m_connectedHeightMap");
            s_ev = AccessTools.FieldRefAccess<Heightmap, Action>("m_clearConnectedWearNTearCache");
            s_ok = s_hm != null && s_ev != null;
        }
        catch (Exception ex)
        {
            s_ok = false;
            EasyBakeLog.Warn("[DTS] heightmap bulk detach unavailable (vanilla fields changed): " + ex.Message +
                             "; destroys run as vanilla does");
        }
        return s_ok;
    }

    /// <summary>
    /// Dying pieces grouped by heightmap for the current call; emptied at the end of every Detach.
    /// </summary>
    private static readonly Dictionary<Heightmap, HashSet<WearNTear>> s_dying = new();
    /// <summary>
    /// Recycled sets, capped at 64, so repeated batches do not allocate new sets.
    /// </summary>
    private static readonly Stack<HashSet<WearNTear>> s_pool = new();
    private static readonly List<Delegate> s_keep = new(1024);
    private static readonly List<WearNTear> s_scratch = new(4);
    private static readonly List<WearNTear> s_gone = new(512);

    /// <summary>
    /// c_maxSubscribers is the largest invocation list seen since the last TakeLine; c_verifyBad
    /// only grows while debug logging is on.
    /// </summary>
    internal static int c_heightmaps, c_maxSubscribers, c_removed, c_verifyBad, c_batches;

    internal static void Detach(Dictionary<ZDO, ZNetView> instances, List<ZDO> batch)
    {
        if (!On || batch.Count == 0 || !Resolve()) return;
        c_batches++;
        for (int i = 0; i < batch.Count; i++)
        {
            // ZDOs without a live view in instances are skipped.
            if (!instances.TryGetValue(batch[i], out ZNetView nv) || nv == null) continue;
            s_scratch.Clear();
            // Inactive children are included, so pieces on disabled parts are grouped too;
            // s_scratch is reused for each object.
            nv.GetComponentsInChildren<WearNTear>(true, s_scratch);
            for (int j = 0; j < s_scratch.Count; j++)
            {
                WearNTear w = s_scratch[j];
                Heightmap hm = w != null ? s_hm(w) : null;
                if (hm == null) continue;
                if (!s_dying.TryGetValue(hm, out HashSet<WearNTear> set))
                {
                    set = s_pool.Count > 0 ? s_pool.Pop() : new HashSet<WearNTear>();
                    s_dying[hm] = set;
                }
                // The set keeps a piece found twice in the batch only once.
                set.Add(w);
            }
        }

        foreach (KeyValuePair<Heightmap, HashSet<WearNTear>> kv in s_dying)
        {
            Heightmap hm = kv.Key;
            HashSet<WearNTear> dying = kv.Value;
            try
            {
                // Unity's null comparison also catches a terrain destroyed since grouping.
                if (hm != null)
                {
                    Action ev = s_ev(hm);
                    if (ev != null)
                    {
                        Delegate[] invs = ev.GetInvocationList();
                        if (invs.Length > c_maxSubscribers) c_maxSubscribers = invs.Length;
                        s_keep.Clear();
                        s_gone.Clear();
                        int removed = 0;
                        for (int k = 0; k < invs.Length; k++)
                        {
                            Delegate d = invs[k];
                            // only a dying piece's ClearCachedSupport subscription goes; anything else stays
                            if (d.Target is WearNTear w && dying.Contains(w) && d.Method.Name == "ClearCachedSupport")
                            {
                                removed++;
                                s_gone.Add(w);
                            }
                            else
                            {
                                s_keep.Add(d);
                            }
                        }
                        if (removed > 0)
                        {
                            // Combining the kept array builds one delegate in a single pass and
                            // keeps their order. For example, 1000 subscribers with 200 dying take
                            // one rebuild of 800 instead of 200 removals that each copy the list.
                            // When nothing stays, the field becomes null.
                            Action m = s_keep.Count > 0 ? (Action)Delegate.Combine(s_keep.ToArray()) : null;
                            s_ev(hm) = m;
                            if (EasyBakeLog.DebugOn())
                            {
                                int rest = m != null ? m.GetInvocationList().Length : 0;
                                // The rebuilt list must hold the original count minus the removed
                                // entries; a mismatch is only counted.
                                if (rest != invs.Length - removed) c_verifyBad++;
                            }
                            c_removed += removed;
                            c_heightmaps++;
                            // cleared only for the pieces actually removed in this batch
                            foreach (WearNTear w in s_gone) if (w != null) s_hm(w) = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // an unexpected failure keeps every subscription of this terrain (list not
                // written back); lost terrain caches would otherwise be the visible symptom
                EasyBakeLog.Debug("[DTS] heightmap bulk detach skipped one terrain: " + ex.Message);
            }
            // The set is emptied before it goes back to the pool, also after a failure, so the
            // next batch starts clean.
            dying.Clear();
            if (s_pool.Count < 64) s_pool.Push(dying);
        }
        s_dying.Clear();
    }

    /// <summary>Counter string for the periodic log line; resets the batch counters on read.</summary>
    internal static string TakeLine()
    {
        if (c_batches == 0) return On ? "heightmap bulk detach: no batch" : "heightmap bulk detach off";
        string s = string.Format("heightmap bulk detach over {0} batch(es): {1} terrain list rebuild(s), {2} piece subscription(s) removed, largest list seen {3} (the O(N^2) case), verify mismatches {4}",
            c_batches, c_heightmaps, c_removed, c_maxSubscribers, c_verifyBad);
        // c_verifyBad is not reset here, so its count accumulates across reads.
        c_maxSubscribers = c_removed = c_heightmaps = c_batches = 0;
        return s;
    }
}
