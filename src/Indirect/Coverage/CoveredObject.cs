/*
 * Hides a GameObject's mesh renderers and draws their submeshes through IndirectBatches, one
 * handle per material slot, and gives everything back when coverage ends. Refresh is the hub: it
 * always releases the current registration first, then checks the exit conditions (paused, sticky,
 * suppressed by a bake, moving item and so on), and registers each eligible renderer through
 * TryCover and TryCoverPart. Release and ReleaseEntries undo a registration: they restore
 * renderers and LOD groups, remove handles and unwind the static counters. ApplyLevels, Park and
 * Unpark take single LOD levels or whole objects out of the batches and add them back from the
 * data stored in each Entry. Static sets, scratch lists and counters are shared across all
 * instances, so these methods must run on one thread and must not be nested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
    // One object whose mesh renderers are drawn through the indirect batches
    // instead of by Unity: each covered renderer is hidden and its submeshes
    // are registered with IndirectBatches until the object is released.
    internal sealed class CoveredObject : MonoBehaviour
    {
        /// <summary>
        /// Objects counted as live covered objects. Refresh and ReleaseFor remove an object while a
        /// bake holds it, and BakeEnded adds it back. The snapshot loops at the end of the class
        /// iterate over a copy of this set.
        /// </summary>
        internal static readonly HashSet<CoveredObject> Live = new HashSet<CoveredObject>();
        /// <summary>
        /// Refusal reason mapped to the number of renderers refused for it. Refused stops adding
        /// new reasons once 48 distinct keys exist, but existing keys keep counting.
        /// </summary>
        internal static readonly Dictionary<string, int> RendererRefusals = new Dictionary<string, int>();
        /// <summary>
        /// Maps each StaticPhysics component on a covered object back to that object. Start fills
        /// it and OnDestroy removes the entry.
        /// </summary>
        internal static readonly Dictionary<StaticPhysics, CoveredObject> ByPhysics = new Dictionary<StaticPhysics, CoveredObject>();
        internal static readonly Dictionary<int, int> HandBacksByProperty = new Dictionary<int, int>();
        /// <summary>
        /// Reason strings passed to Count, mapped to how often each happened. New keys stop being
        /// added at 32 distinct reasons.
        /// </summary>
        internal static readonly Dictionary<string, int> RefreshReasons = new Dictionary<string, int>();
        /// <summary>
        /// Prefab name mapped to the number of part on/off refreshes, capped at 64 distinct names.
        /// </summary>
        internal static readonly Dictionary<string, int> PartToggleByPrefab = new Dictionary<string, int>();
        /// <summary>
        /// Keys of the form "prefab/renderer: reason". They are only recorded while debug logging
        /// is on and are capped at 128 distinct keys.
        /// </summary>
        internal static readonly Dictionary<string, int> RefusalsByPrefab = new Dictionary<string, int>();

        /// <summary>
        /// Running totals across all instances. TryCoverPart and Refresh raise them, and
        /// ReleaseEntries, Park, LevelRelease and LevelHold lower them.
        /// </summary>
        internal static int CoveredObjects;
        internal static int CoveredRenderers;
        internal static int Handles;

        /// <summary>
        /// LevelsOff and LevelSlotsOff count the entries (and their slots) whose LOD level is out
        /// right now. LevelOffs and LevelOns are cumulative counts of level switches.
        /// </summary>
        internal static int LevelsOff;
        internal static int LevelSlotsOff;
        internal static int LevelOffs;
        internal static int LevelOns;

        // Renderers the disable hide mode has switched off right now.
        internal static int DisabledNow;

        // Objects handed back because Unity drew a covered renderer again.
        internal static int ContestedObjects;

        // Bookkeeping allocations saved by the shared empty sentinels.
        internal static long AllocsAvoided;

        /// <summary>
        /// Incremented each time RefreshIfChanged finds an unchanged renderer signature and skips
        /// the refresh.
        /// </summary>
        internal static int RefreshesSkipped;

        /// <summary>
        /// Session override set by SetHideOverride. It wins over the config value in DisableMode,
        /// and when null the config decides.
        /// </summary>
        private static bool? s_hideOverride;
        /// <summary>
        /// Makes the CoverAfterBakeEnds info line appear only once per session.
        /// </summary>
        private static bool s_saidBakeEnded;

        /// <summary>
        /// Shared empty handle array given to parked or level-off entries. Removing "all" handles
        /// of such an entry loops zero times and subtracts zero from Handles.
        /// </summary>
        private static readonly int[] s_noHandles = new int[0];
        /// <summary>
        /// Renderers this class has switched off with enabled = false. HiddenByCoverage consults
        /// this set, and ReleaseEntries removes a renderer from it when switching it back on.
        /// </summary>
        private static readonly HashSet<Renderer> s_disabledByUs = new HashSet<Renderer>();
        /// <summary>
        /// Born-off renderers adopted by some object and still waiting to be either covered or
        /// re-enabled.
        /// </summary>
        private static readonly HashSet<Renderer> s_bornPending = new HashSet<Renderer>();
        /// <summary>
        /// Shared empty sentinels that every instance starts with. The Own* helpers swap in a
        /// private collection before the first add, so these shared ones are never added to.
        /// Clearing them on release is harmless because they are empty.
        /// </summary>
        private static readonly List<MeshRenderer> s_noBornOff = new List<MeshRenderer>(0);
        private static readonly List<Entry> s_noEntries = new List<Entry>(0);
        private static readonly List<LODGroup> s_noLodsOff = new List<LODGroup>(0);
        private static readonly HashSet<Material> s_noSeen = new HashSet<Material>();
        /// <summary>
        /// Scratch collections reused by every instance to avoid per-call allocation. Their
        /// contents are only valid until the next call that fills them.
        /// </summary>
        private static readonly List<MeshRenderer> s_renderers = new List<MeshRenderer>(16);
        private static readonly List<LODGroup> s_groups = new List<LODGroup>(4);
        private static readonly List<Material> s_materials = new List<Material>(4);
        private static readonly List<int> s_added = new List<int>(8);
        private static readonly HashSet<Renderer> s_covered = new HashSet<Renderer>();
        private static readonly List<CoveredObject> s_pending = new List<CoveredObject>(256);
        private static readonly Dictionary<string, string> s_restDeclined = new Dictionary<string, string>();
        private static readonly List<MeshRenderer> s_sigRenderers = new List<MeshRenderer>(16);

        /// <summary>
        /// Classification supplied from outside. Its Kind selects the item, MineRock and MineRock5
        /// rules, its ExcludedPaths skip parts, and its Name appears in logs.
        /// </summary>
        internal CoverageRules.Verdict Verdict;
        /// <summary>
        /// When set, TryCoverPart only covers parts that StaticClusters.StaticPart accepts under
        /// this object's root.
        /// </summary>
        internal bool Cluster;
        /// <summary>
        /// Farthest culling distance among the entries and the point it is measured from. Both are
        /// set by ComputeReach.
        /// </summary>
        internal float ReachUnits;
        internal Vector3 ReachPoint;
        internal long FiledKey;
        internal bool Filed;

        private bool m_started;
        /// <summary>
        /// m_paused comes from HandBackFor, m_open from HandBackUntilResumed and m_sticky from a
        /// permanent hand-back. Any one of them makes Refresh exit without covering.
        /// </summary>
        private bool m_paused;
        private bool m_open;
        private string m_sticky;
        /// <summary>
        /// Position captured at the last refresh that got past the exit checks. RefreshIfMoved
        /// compares against it.
        /// </summary>
        private Vector3 m_pos;
        private bool m_parked;
        /// <summary>
        /// Handle slots removed by Park. Unpark and ReleaseEntries report this count back to
        /// CoverageReach.
        /// </summary>
        private int m_parkedSlots;
        /// <summary>
        /// Coalesces part-change and bake-end refreshes so only one deferred refresh is pending at
        /// a time.
        /// </summary>
        private bool m_refreshQueued;
        private StaticPhysics m_physics;
        /// <summary>
        /// m_pendStart and m_pendPart say which work FlushPending still owes this object.
        /// m_inPending keeps it in s_pending at most once.
        /// </summary>
        private bool m_pendStart;
        private bool m_pendPart;
        private bool m_inPending;
        private bool m_lookHeld;
        /// <summary>
        /// Set after one re-cover attempt while an item is asleep, so SleepCheck does not retry
        /// each call until the item moves again.
        /// </summary>
        private bool m_restTried;

        /// <summary>
        /// These start as the shared sentinels. The matching Own* method swaps in a private
        /// collection and subtracts from AllocsAvoided.
        /// </summary>
        private List<MeshRenderer> m_bornOff = s_noBornOff;
        private List<Entry> m_entries = s_noEntries;
        private List<LODGroup> m_lodsOff = s_noLodsOff;
        private HashSet<Material> m_seenMaterials = s_noSeen;

        /// <summary>
        /// Time budget in milliseconds for one FlushPending pass. For example, with a Stopwatch
        /// frequency of 10,000,000 ticks per second this is 20,000 ticks.
        /// </summary>
        private const double PassBudgetMs = 2d;
        /// <summary>
        /// Batch statistics accumulated between the 30-second reports in FlushPending and reset
        /// after each report.
        /// </summary>
        private static int s_batchObjects;
        private static int s_batchPasses;
        private static double s_batchMs;
        private static double s_batchWorst;
        private static float s_batchNextReport;

        // One registration: the mesh one renderer drew, one handle per
        // submesh slot, and what is needed to add it back later.
        private struct Entry
        {
            /// <summary>
            /// Entry is a struct. Code that changes it copies it out of m_entries, edits the copy
            /// and writes it back by index, otherwise the edit is lost.
            /// </summary>
            public MeshRenderer Renderer;
            /// <summary>
            /// One handle per material slot while registered. Park and LevelRelease replace the
            /// array with s_noHandles.
            /// </summary>
            public int[] Handles;
            public IndirectLodRange Range;
            /// <summary>
            /// True when the renderer was hidden with enabled = false rather than
            /// forceRenderingOff. ReleaseEntries undoes whichever was used.
            /// </summary>
            public bool Disabled;
            public Bounds Bounds;               // stand-in for the renderer's bounds in the visibility test
            /// <summary>
            /// Mesh, materials, matrix, shadow mode and layer are kept so that LevelHold and Unpark
            /// can call IndirectBatches.Add again without reading the renderer.
            /// </summary>
            public Mesh Mesh; public Material[] Mats; public Matrix4x4 Matrix;
            public UnityEngine.Rendering.ShadowCastingMode Shadows; public int Layer;
            public bool LevelOff;               // this LOD level is currently taken out of the batches
        }

        internal bool IsParked { get { return m_parked; } }

        /// <summary>
        /// Adds or removes each entry's LOD level by camera distance, with hysteresis. near is the
        /// distance where the projected size reaches StartHeight, far is where it falls to
        /// EndHeight, and both are scaled by factor. For example, WorldSize 10, factor 1,
        /// StartHeight 0.5 and EndHeight 0.05 give near 20 and far 200. A level goes out below 8 or
        /// beyond 258 and comes back between about 9.4 and 238, so a camera near a boundary does
        /// not toggle every call.
        /// </summary>
        internal void ApplyLevels(Vector3 cam, float factor)
        {
            if (m_parked || m_entries.Count == 0) { return; }
            for (int i = 0; i < m_entries.Count; i++)
            {
                Entry e = m_entries[i];
                IndirectLodRange range = e.Range;
                if (range.WorldSize <= 0f) { continue; }
                // An infinite start height, one at or above that large threshold, or one at or
                // below zero means there is no near limit.
                float near = float.IsInfinity(range.StartHeight) || range.StartHeight >= 1.7014117e38f || range.StartHeight <= 0f
                    ? 0f
                    : range.WorldSize * factor / range.StartHeight;
                // An EndHeight of zero or less means there is no far limit.
                float far = range.EndHeight <= 0f ? float.PositiveInfinity : range.WorldSize * factor / range.EndHeight;
                float dist = Vector3.Distance(cam, range.ReferencePointWorld);
                if (!e.LevelOff)
                {
                    if (dist < near / 1.25f - 8f || dist > far * 1.25f + 8f)
                    {
                        LevelRelease(i);
                    }
                }
                else if (dist >= near / 1.15f - 8f && dist <= far * 1.15f + 8f && !LevelHold(i))
                {
                    // A failed LevelHold has already released the whole object and cleared
                    // m_entries, so the loop must stop.
                    return;
                }
            }
        }

        /// <summary>
        /// Adds back every level-off entry, for example when distance culling no longer applies. It
        /// stops after the first failure because that failure releases the whole object.
        /// </summary>
        internal void HoldAllLevels()
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (m_entries[i].LevelOff && !LevelHold(i)) { return; }
            }
        }

        /// <summary>
        /// Removes one entry's handles from the batches without showing its renderer again. The
        /// renderer stays hidden while the level is out. Removal is only attempted while the
        /// batches or their tables are live, and errors from Remove are ignored.
        /// </summary>
        private void LevelRelease(int i)
        {
            Entry e = m_entries[i];
            if (e.LevelOff) { return; }
            if (IndirectBatches.Active)
            {
                for (int h = 0; h < e.Handles.Length; h++)
                {
                    try { IndirectBatches.Remove(e.Handles[h]); }
                    catch { }
                }
            }
            else if (IndirectBatches.TablesLive)
            {
                for (int h = 0; h < e.Handles.Length; h++)
                {
                    try { IndirectBatches.Remove(e.Handles[h]); }
                    catch { }
                }
            }
            Handles -= e.Handles.Length;
            LevelSlotsOff += e.Mats.Length;
            LevelsOff++;
            LevelOffs++;
            e.Handles = s_noHandles;
            e.LevelOff = true;
            m_entries[i] = e;
        }

        /// <summary>
        /// Registers every slot of a level-off entry again. If any Add returns a negative handle,
        /// the slots added so far are removed, the whole object is released back to Unity's
        /// renderers and the method returns false.
        /// </summary>
        private bool LevelHold(int i)
        {
            Entry e = m_entries[i];
            if (!e.LevelOff) { return true; }
            int[] handles = new int[e.Mats.Length];
            for (int slot = 0; slot < e.Mats.Length; slot++)
            {
                // Sets the covered context before each Add. TryCoverPart also sets it, with the
                // renderer, before adding.
                EbmIndirect.SetCoveredContext(transform, null);
                int handle = IndirectBatches.Add(e.Mesh, slot, e.Mats[slot], in e.Matrix, e.Shadows, e.Layer, in e.Range);
                if (handle < 0)
                {
                    for (int k = 0; k < slot; k++) { IndirectBatches.Remove(handles[k]); }
                    EasyBakeLog.Debug("[CoverageReach] could not add a LOD level of " + Verdict?.Name + " back: handed to Unity");
                    Release();
                    return false;
                }
                handles[slot] = handle;
            }
            e.Handles = handles;
            e.LevelOff = false;
            Handles += handles.Length;
            LevelSlotsOff -= e.Mats.Length;
            LevelsOff--;
            LevelOns++;
            m_entries[i] = e;
            return true;
        }

        /// <summary>
        /// Sets ReachUnits to the largest WorldSize / EndHeight across the entries. For example,
        /// WorldSize 10 and EndHeight 0.05 give 200. Any entry without a range makes the reach
        /// infinite and ends the scan at that entry's reference point.
        /// </summary>
        private void ComputeReach()
        {
            ReachUnits = 0f;
            ReachPoint = m_pos;
            for (int i = 0; i < m_entries.Count; i++)
            {
                IndirectLodRange range = m_entries[i].Range;
                if (range.WorldSize <= 0f || range.EndHeight <= 0f)
                {
                    ReachUnits = float.PositiveInfinity;
                    ReachPoint = range.ReferencePointWorld;
                    return;
                }
                float reach = range.WorldSize / range.EndHeight;
                if (reach > ReachUnits)
                {
                    ReachUnits = reach;
                    ReachPoint = range.ReferencePointWorld;
                }
            }
        }

        /// <summary>
        /// Removes every handle of a covered object while keeping its entries and keeping the
        /// renderers hidden. Level-off flags are cleared here, so Unpark later adds all levels back
        /// and ApplyLevels can take them out again.
        /// </summary>
        internal void Park()
        {
            if (m_parked || m_entries.Count == 0) { return; }
            bool live = IndirectBatches.Active;
            // Handles are removed only while the batches are active or their tables are still
            // live. The counters are adjusted in either case.
            live |= IndirectBatches.TablesLive;
            int slots = 0;
            for (int i = 0; i < m_entries.Count; i++)
            {
                Entry e = m_entries[i];
                if (live)
                {
                    for (int h = 0; h < e.Handles.Length; h++)
                    {
                        try { IndirectBatches.Remove(e.Handles[h]); }
                        catch { }
                    }
                }
                slots += e.Handles.Length;
                Handles -= e.Handles.Length;
                if (e.LevelOff)
                {
                    e.LevelOff = false;
                    LevelsOff--;
                    LevelSlotsOff -= e.Mats.Length;
                }
                e.Handles = s_noHandles;
                m_entries[i] = e;
            }
            m_parked = true;
            m_parkedSlots = slots;
            CoverageReach.NoteParked(this, true, slots);
        }

        /// <summary>
        /// Re-registers every entry of a parked object. On any negative handle it removes that
        /// entry's partial slots and releases the whole object back to Unity's renderers. Returns
        /// true when the object was not parked or was restored.
        /// </summary>
        internal bool Unpark()
        {
            if (!m_parked) { return true; }
            for (int i = 0; i < m_entries.Count; i++)
            {
                Entry e = m_entries[i];
                int[] handles = new int[e.Mats.Length];
                for (int slot = 0; slot < e.Mats.Length; slot++)
                {
                    int handle = IndirectBatches.Add(e.Mesh, slot, e.Mats[slot], in e.Matrix, e.Shadows, e.Layer, in e.Range);
                    if (handle < 0)
                    {
                        for (int k = 0; k < slot; k++) { IndirectBatches.Remove(handles[k]); }
                        EasyBakeLog.Debug("[CoverageReach] could not add " + Verdict?.Name + " back to the batches: handed to Unity");
                        Release();
                        return false;
                    }
                    handles[slot] = handle;
                }
                e.Handles = handles;
                Handles += handles.Length;
                m_entries[i] = e;
            }
            m_parked = false;
            CoverageReach.NoteParked(this, false, m_parkedSlots);
            m_parkedSlots = 0;
            return true;
        }

        // One instance per submesh slot; entries without a culling range are
        // counted as never culled.
        internal int HeldInstances(out int neverCulled)
        {
            int n = 0;
            neverCulled = 0;
            for (int i = 0; i < m_entries.Count; i++)
            {
                Entry e = m_entries[i];
                int slots = e.Mats != null ? e.Mats.Length : e.Handles.Length;
                n += slots;
                if (e.Range.WorldSize <= 0f || e.Range.EndHeight <= 0f)
                {
                    neverCulled += slots;
                }
            }
            return n;
        }

        /// <summary>
        /// A session override set by SetHideOverride wins. Without one, the config value decides,
        /// and a missing config entry means forceRenderingOff.
        /// </summary>
        internal static bool DisableMode
        {
            get
            {
                bool? over = s_hideOverride;
                if (!over.HasValue)
                {
                    return BelriNiaPlugin.IndirectCoverageDisableRenderers != null
                        && BelriNiaPlugin.IndirectCoverageDisableRenderers.Value;
                }
                return over.Value;
            }
        }

        /// <summary>
        /// Switching the hide mode only affects new registrations. Refreshing every live object
        /// re-registers each one under the new mode.
        /// </summary>
        internal static void SetHideOverride(bool disable)
        {
            s_hideOverride = disable;
            bool cfg = BelriNiaPlugin.IndirectCoverageDisableRenderers != null
                    && BelriNiaPlugin.IndirectCoverageDisableRenderers.Value;
            EasyBakeLog.Info("[Coverage] renderer hide mode -> " + (disable ? "disabled" : "forceRenderingOff")
                + " by command (ebm_coverhide, this session only; the cfg still says "
                + (cfg ? "disabled" : "forceRenderingOff") + ")");
            RefreshEverything();
        }

        internal static string HideStatus()
        {
            return string.Format(
                "[Coverage] renderer hide mode {0}{1}: covered {2} object(s) / {3} renderer(s), disabled now {4}, contested {5}; {6}, born-off waiting {7}",
                DisableMode ? "disabled (renderer.enabled = false)" : "forceRenderingOff",
                s_hideOverride.HasValue ? " (session override)" : " (cfg)",
                CoveredObjects, CoveredRenderers, DisabledNow, ContestedObjects,
                PrefabCoverage.Status(), s_bornPending.Count);
        }

        /// <summary>
        /// True when this class disabled the renderer, when it is a born-off renderer waiting to be
        /// covered, or when PrefabCoverage reports it off on the prefab.
        /// </summary>
        internal static bool HiddenByCoverage(Renderer r)
        {
            if (r == null) { return false; }
            if (s_disabledByUs.Count > 0 && s_disabledByUs.Contains(r)) { return true; }
            if (s_bornPending.Count > 0 && s_bornPending.Contains(r)) { return true; }
            return PrefabCoverage.IsOffOnPrefab(r);
        }

        /// <summary>
        /// Adds 6 for each new instance. This matches the allocations the Own* helpers may later
        /// make: 1 for born-off, 2 for entries, 2 for LODs off and 1 for seen materials. Each one
        /// subtracts its share when it actually allocates.
        /// </summary>
        internal static void CountShellsAvoided()
        {
            AllocsAvoided += 6L;
        }

        private List<MeshRenderer> OwnBornOff()
        {
            if (m_bornOff == s_noBornOff)
            {
                m_bornOff = new List<MeshRenderer>(0);
                AllocsAvoided--;
            }
            return m_bornOff;
        }

        void Awake()
        {
            CountShellsAvoided();
        }

        /// <summary>
        /// Takes over renderers that were kept disabled from the start, tracks them in
        /// s_bornPending and empties the caller's list. A started object refreshes right away, and
        /// an unstarted one is handled when Start runs.
        /// </summary>
        internal void AdoptBornOff(List<MeshRenderer> born)
        {
            for (int i = 0; i < born.Count; i++)
            {
                if (born[i] != null)
                {
                    OwnBornOff().Add(born[i]);
                    s_bornPending.Add(born[i]);
                    PrefabCoverage.BornAdopted++;
                }
            }
            born.Clear();
            if (m_started)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Re-enables every born-off renderer that was not covered and stops tracking it. A
        /// destroyed renderer compares equal to null under Unity's equality, so the set is pruned
        /// of such entries instead.
        /// </summary>
        internal void RestoreBornOff()
        {
            if (m_bornOff.Count == 0) { return; }
            for (int i = 0; i < m_bornOff.Count; i++)
            {
                MeshRenderer r = m_bornOff[i];
                if (r == null)
                {
                    s_bornPending.RemoveWhere(x => x == null);
                }
                else
                {
                    s_bornPending.Remove(r);
                    if (!r.enabled)
                    {
                        r.enabled = true;
                        PrefabCoverage.BornRestored++;
                    }
                }
            }
            m_bornOff.Clear();
        }

        private List<Entry> OwnEntries()
        {
            if (m_entries == s_noEntries)
            {
                m_entries = new List<Entry>(4);
                AllocsAvoided -= 2L;
            }
            return m_entries;
        }

        /// <summary>
        /// Estimates the managed memory held by live covered objects and appends a summary line.
        /// The estimate is a fixed amount per object, an array header plus 4 bytes per handle, an
        /// array header plus 8 bytes per material reference, and list capacity times the Entry
        /// size.
        /// </summary>
        internal static long HeapHolders(StringBuilder sb)
        {
            int entrySize = UnsafeUtility.SizeOf<Entry>();
            int entries = 0;
            int capacity = 0;
            long bytes = 0L;
            foreach (CoveredObject obj in Live)
            {
                if (obj == null) { continue; }
                entries += obj.m_entries.Count;
                capacity += obj.m_entries.Capacity;
                bytes += 232L;
                for (int i = 0; i < obj.m_entries.Count; i++)
                {
                    Entry e = obj.m_entries[i];
                    if (e.Handles != null) { bytes += 32L + e.Handles.Length * 4L; }
                    if (e.Mats != null) { bytes += 32L + e.Mats.Length * 8L; }
                }
            }
            bytes += (long)capacity * entrySize;
            sb.Append(string.Format("covered objects {0:0.0} MB ({1} objects, {2} entries, {3} B each, capacity {4}); ",
                bytes / 1048576.0, Live.Count, entries, entrySize, capacity));
            return bytes;
        }

        private List<LODGroup> OwnLodsOff()
        {
            if (m_lodsOff == s_noLodsOff)
            {
                m_lodsOff = new List<LODGroup>(1);
                AllocsAvoided -= 2L;
            }
            return m_lodsOff;
        }

        internal bool IsCovering { get { return m_entries.Count > 0; } }

        internal string StickyReason { get { return m_sticky; } }

        /// <summary>
        /// Objects with born-off renderers refresh immediately so those renderers do not stay
        /// hidden while queued. Other objects go through the batched queue when that option is on.
        /// </summary>
        private void Start()
        {
            m_started = true;
            Live.Add(this);
            StaticPhysics sp;
            if (TryGetComponent<StaticPhysics>(out sp))
            {
                m_physics = sp;
                ByPhysics[sp] = this;
            }
            if (Batched && m_bornOff.Count == 0)
            {
                Enqueue(ref m_pendStart);
            }
            else
            {
                Refresh();
            }
        }

        /// <summary>
        /// The first enable happens before Start, so it is ignored here. Later enables re-register
        /// the object as live and cover it again.
        /// </summary>
        private void OnEnable()
        {
            if (m_started)
            {
                Live.Add(this);
                Count("object re-enabled");
                Refresh();
            }
        }

        /// <summary>
        /// Cancels deferred refreshes and clears the part flag so a disabled object is not
        /// re-covered by a queued call.
        /// </summary>
        private void OnDisable()
        {
            CancelInvoke("QueuedRefresh");
            CancelInvoke("QueuedAfterBake");
            m_refreshQueued = false;
            m_pendPart = false;
            Release();
        }

        /// <summary>
        /// ReferenceEquals avoids Unity's overloaded null check, so the ByPhysics entry is removed
        /// even if the StaticPhysics component was destroyed first.
        /// </summary>
        private void OnDestroy()
        {
            if (!ReferenceEquals(m_physics, null))
            {
                ByPhysics.Remove(m_physics);
                m_physics = null;
            }
            Live.Remove(this);
            m_pendStart = false;
            m_pendPart = false;
            Release();
            RestoreBornOff();
        }

        private static bool Batched
        {
            // Off when the config entry is missing.
            get { return BelriNiaPlugin.CoverageBatchedStart != null
                      && BelriNiaPlugin.CoverageBatchedStart.Value; }
        }

        // Routes a turn-on or a part-switch refresh through the shared pass
        // instead of taking its cost on the turning-on or switching frame.
        private void Enqueue(ref bool flag)
        {
            flag = true;
            if (m_inPending) { return; }
            m_inPending = true;
            s_pending.Add(this);
        }

        // Time-boxed drain of the queued covers and part refreshes. Always
        // attempts at least the first entry, so a single oversized cover
        // cannot stall the queue forever.
        internal static void FlushPending()
        {
            if (s_pending.Count > 0)
            {
                long start = Stopwatch.GetTimestamp();
                long budget = start + (long)(PassBudgetMs * Stopwatch.Frequency / 1000.0);
                int done = 0;
                for (; done < s_pending.Count; done++)
                {
                    if (done > 0 && Stopwatch.GetTimestamp() > budget) { break; }
                    CoveredObject obj = s_pending[done];
                    if (obj == null) { continue; }
                    obj.m_inPending = false;
                    bool doStart = obj.m_pendStart, doPart = obj.m_pendPart;
                    obj.m_pendStart = false;
                    obj.m_pendPart = false;
                    try
                    {
                        if (doStart) { obj.Refresh(); }
                        if (doPart) { obj.QueuedRefresh(); }
                    }
                    catch (Exception e)
                    {
                        EasyBakeLog.Debug("[Coverage] batched cover of " + obj.Verdict?.Name + " threw: " + e.Message);
                    }
                    s_batchObjects++;
                }
                // The processed prefix is removed in one call. RemoveRange(0, done) keeps the
                // waiting objects in their original order.
                if (done >= s_pending.Count) { s_pending.Clear(); }
                else { s_pending.RemoveRange(0, done); }
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                s_batchPasses++;
                s_batchMs += ms;
                if (ms > s_batchWorst) { s_batchWorst = ms; }
            }
            // The report runs at most every 30 seconds of real time. Counters are reset even when
            // debug logging is off, so they never span more than one period.
            float now = Time.realtimeSinceStartup;
            if (now < s_batchNextReport) { return; }
            s_batchNextReport = now + 30f;

            if (s_batchPasses > 0 && EasyBakeLog.DebugOn())
            {
                EasyBakeLog.Debug(string.Format(
                    "[Coverage] batched start last 30 s: {0} object(s) in {1} pass(es), " +
                    "{2:0.00} ms total, worst pass {3:0.00} ms, {4} waiting",
                    s_batchObjects, s_batchPasses, s_batchMs, s_batchWorst, s_pending.Count));
            }
            s_batchObjects = 0; s_batchPasses = 0; s_batchMs = 0; s_batchWorst = 0;
        }

        /// <summary>
        /// The first reason is kept and later calls do nothing. While m_sticky is set, Refresh
        /// exits on that reason.
        /// </summary>
        internal void HandBackForGood(string reason)
        {
            if (m_sticky != null) { return; }
            m_sticky = reason;
            bool wasCovering = IsCovering;
            Release();
            if (wasCovering)
            {
                EasyBakeLog.Debug("[Coverage] " + Verdict?.Name + " handed back to vanilla for good: " + reason);
            }
        }

        // Hands the object back to its own renderers for a while; Resume
        // takes it again.
        internal void HandBackFor(float seconds)
        {
            // CancelInvoke drops any earlier timer, so only the latest duration applies.
            m_paused = true;
            Release();
            CancelInvoke("Resume");
            Invoke("Resume", seconds);
        }

        internal void HandBackUntilResumed()
        {
            m_open = true;
            Release();
        }

        /// <summary>
        /// Clears both the timed pause and the wait-to-settle state before covering again.
        /// </summary>
        internal void Resume()
        {
            m_paused = false;
            m_open = false;
            Count("pause ended (tree shake / regrow / settled)");
            Refresh();
        }

        internal bool WaitingForSettle { get { return m_open; } }

        /// <summary>
        /// Compares against the exact position saved by the last covering refresh. Any change,
        /// however small, triggers a refresh.
        /// </summary>
        internal void RefreshIfMoved()
        {
            if (transform.position != m_pos)
            {
                Count("moved (StaticPhysics push-up)");
                Refresh();
            }
        }

        internal bool LookHeld { get { return m_lookHeld; } }

        /// <summary>
        /// Records the hold before releasing. The next Refresh then exits on the look-held reason
        /// until ReleaseLookHold.
        /// </summary>
        internal void HoldForLook()
        {
            if (m_lookHeld) { return; }
            m_lookHeld = true;
            Count("look hold: MaterialMan value set (handed back)");
            Release();
        }

        internal void ReleaseLookHold()
        {
            if (!m_lookHeld) { return; }
            m_lookHeld = false;
            Count("look hold ended (re-covered)");
            Refresh();
        }

        private HashSet<Material> OwnSeen()
        {
            if (m_seenMaterials == s_noSeen)
            {
                m_seenMaterials = new HashSet<Material>();
                AllocsAvoided--;
            }
            return m_seenMaterials;
        }

        /// <summary>
        /// Looks at the materials seen by the last refresh, including those of renderers that were
        /// then refused, because TryCoverPart records them before its checks.
        /// </summary>
        internal bool AnySeenMaterialReads(int nameId)
        {
            foreach (Material m in m_seenMaterials)
            {
                if (m != null && m.HasProperty(nameId)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Only applies to items. Asleep and not covered leads to one re-cover attempt per rest
        /// period. Moving while covered hands the object back. Moving while not covered resets the
        /// attempt flag. Asleep and already covered does nothing.
        /// </summary>
        internal void SleepCheck()
        {
            if (Verdict == null || Verdict.Kind != CoverageRules.Kind.Item) { return; }
            bool asleep = m_body != null && m_body.IsSleeping();
            if (asleep && !IsCovering)
            {
                if (m_restTried) { return; }
                m_restTried = true;
                Refresh();
                if (IsCovering)
                {
                    Count("item came to rest (re-covered)");
                    return;
                }
                // Records why the resting item still was not covered, using the exit reason from
                // the Refresh just run.
                Count(RestDeclinedReason(m_lastExit));
                return;
            }
            if (!asleep && IsCovering)
            {
                m_restTried = false;
                Count("item moving (handed back)");
                Release();
                return;
            }
            if (!asleep)
            {
                m_restTried = false;
            }
        }

        internal void Woken()
        {
            m_restTried = false;
            if (IsCovering)
            {
                Count("item bumped (handed back)");
                Release();
            }
        }

        /// <summary>
        /// Caches one reason string per exit, so repeated calls reuse the same string instead of
        /// building a new one each time.
        /// </summary>
        private static string RestDeclinedReason(string exit)
        {
            string reason;
            if (!s_restDeclined.TryGetValue(exit, out reason))
            {
                reason = "item at rest, not coverable: " + exit;
                s_restDeclined[exit] = reason;
            }
            return reason;
        }

        /// <summary>
        /// Hands the object back for a bake and marks it with the bake's sticky reason, so only
        /// BakeEnded can make it coverable again.
        /// </summary>
        internal static void ReleaseFor(GameObject go)
        {
            CoveredObject obj = go != null ? go.GetComponent<CoveredObject>() : null;
            if (obj != null)
            {
                obj.Release();
                obj.RestoreBornOff();
                // Marking the bake as the sticky reason keeps Refresh from covering again until
                // BakeEnded clears it. Until then it is no live covered object (the self-gate counts
                // it among the baked instances).
                obj.m_sticky = BakedByEbm;
                Live.Remove(obj);
            }
        }

        private static bool CoverAfterBakeEnds
        {
            // Defaults to on when the config entry is missing.
            get { return BelriNiaPlugin.IndirectCoverAfterBakeEnds == null
                      || BelriNiaPlugin.IndirectCoverAfterBakeEnds.Value; }
        }

        /// <summary>
        /// Only undoes the bake's own sticky mark. Other sticky reasons stay in place. The refresh
        /// is deferred through Invoke and shares m_refreshQueued with part changes, so several
        /// triggers produce one refresh.
        /// </summary>
        internal static void BakeEnded(GameObject go)
        {
            if (!CoverAfterBakeEnds || go == null) { return; }
            CoveredObject obj = go.GetComponent<CoveredObject>();
            if (obj == null || obj.m_sticky != BakedByEbm) { return; }
            obj.m_sticky = null;
            Live.Add(obj);
            Count("the bake gave the piece back (re-covered)");
            if (!s_saidBakeEnded)
            {
                s_saidBakeEnded = true;
                EasyBakeLog.Info("[Coverage] CoverAfterBakeEnds: pieces a bake gives back are covered again");
            }
            if (obj.m_refreshQueued || !obj.m_started) { return; }
            obj.m_refreshQueued = true;
            obj.Invoke("QueuedAfterBake", 0f);
        }

        private void QueuedAfterBake()
        {
            m_refreshQueued = false;
            Refresh();
        }

        /// <summary>
        /// Reasons already present keep counting. A new reason is dropped once 32 keys exist.
        /// </summary>
        internal static void Count(string reason)
        {
            int n;
            RefreshReasons.TryGetValue(reason, out n);
            if (n == 0 && RefreshReasons.Count >= 32) { return; }
            RefreshReasons[reason] = n + 1;
        }

        /// <summary>
        /// Exit reasons stored in m_lastExit. BakedByEbm doubles as the sticky value that
        /// ReleaseFor, Refresh and BakeEnded compare by equality.
        /// </summary>
        private const string ExitNotStarted = "not started";
        private const string ExitInactive = "object inactive";
        private const string ExitPaused = "paused (tree shake / regrow)";
        private const string ExitOpen = "waiting to settle";
        private const string ExitLookHeld = "look held (MaterialMan value)";
        private const string ExitBatchesOff = "indirect batches off";
        private const string ExitSuppressed = "baked by EBM (suppressed visuals)";
        private const string ExitMoving = "body not sleeping";
        private const string ExitNoRenderer = "no active renderer";
        private const string ExitRefused = "every renderer refused or not ours (see refusals)";
        private const string ExitCovered = "covered";
        private const string ExitGate = "indirect path stood down (self-gate)";
        private const string BakedByEbm = "baked by EBM";

        // Which exit the last Refresh ended on.
        private string m_lastExit = ExitNotStarted;

        private Rigidbody m_body;

        private int m_signature;
        /// <summary>
        /// -1 marks the signature as invalid. Refresh sets it at the start and only stores a real
        /// value after a full cover attempt.
        /// </summary>
        private int m_signatureCount = -1;
        private MineRock m_rock;
        private bool m_rockLooked;

        /// <summary>
        /// Hashes the instance IDs of the active child MeshRenderers and their shared meshes in
        /// child order, starting from 17 with a factor of 31. A renderer without a mesh contributes
        /// 0. The count is returned alongside because the hash alone can collide.
        /// </summary>
        private int Signature(out int count)
        {
            GetComponentsInChildren<MeshRenderer>(false, s_sigRenderers);
            int hash = 17;
            count = 0;
            for (int i = 0; i < s_sigRenderers.Count; i++)
            {
                MeshRenderer r = s_sigRenderers[i];
                if (r == null) { continue; }
                MeshFilter filter = r.GetComponent<MeshFilter>();
                int meshId = filter != null && filter.sharedMesh != null ? filter.sharedMesh.GetInstanceID() : 0;
                hash = hash * 31 + r.GetInstanceID();
                hash = hash * 31 + meshId;
                count++;
            }
            return hash;
        }

        /// <summary>
        /// Skips the refresh only when a valid stored signature exists and both the hash and the
        /// renderer count match. Any early exit in the previous Refresh leaves the signature
        /// invalid, so this always refreshes in that case.
        /// </summary>
        internal void RefreshIfChanged(string reason)
        {
            int count;
            if (m_started && m_signatureCount >= 0 && Signature(out count) == m_signature && count == m_signatureCount)
            {
                RefreshesSkipped++;
                return;
            }
            Count(reason);
            Refresh();
        }

        /// <summary>
        /// Every call starts from a clean state by releasing first, then takes the first exit that
        /// applies and restores born-off renderers on every exit path. Only when all checks pass
        /// does it cover renderers, turn off fully covered LOD groups, file the reach and store the
        /// signature.
        /// </summary>
        internal void Refresh()
        {
            m_signatureCount = -1;
            Release();
            if (!m_started) { m_lastExit = ExitNotStarted; return; }
            if (!isActiveAndEnabled || m_sticky != null || m_paused || m_open || m_lookHeld)
            {
                m_lastExit = !isActiveAndEnabled ? ExitInactive
                           : m_sticky != null ? m_sticky
                           : m_paused ? ExitPaused
                           : m_open ? ExitOpen
                           : ExitLookHeld;
                RestoreBornOff();
                return;
            }
            if (!IndirectBatches.Active)
            {
                m_lastExit = ExitBatchesOff;
                RestoreBornOff();
                return;
            }
            if (EbmIndirect.GateHoldsOut)
            {
                m_lastExit = ExitGate;
                RestoreBornOff();
                return;
            }
            EasyBakeSuppressedVisuals suppressed;
            if (TryGetComponent<EasyBakeSuppressedVisuals>(out suppressed))
            {
                // A piece the bake has suppressed stays on its own renderers
                // until the bake gives it back.
                if (!CoverAfterBakeEnds || !suppressed.Restored)
                {
                    m_lastExit = ExitSuppressed;
                    RestoreBornOff();
                    // The sticky reason makes later refreshes stop at the check above. Only
                    // BakeEnded clears this particular reason. Until then it is no live covered object.
                    m_sticky = BakedByEbm;
                    Live.Remove(this);
                    return;
                }
            }
            if (Verdict != null && Verdict.Kind == CoverageRules.Kind.Item)
            {
                // A body that is still falling or sliding stays on its own
                // renderers until it comes to rest.
                if (m_body == null) { m_body = GetComponent<Rigidbody>(); }
                if (m_body == null || !m_body.IsSleeping())
                {
                    m_lastExit = ExitMoving;
                    RestoreBornOff();
                    return;
                }
                CoveredItemBump bump;
                // Adds the bump watcher once per item.
                if (!TryGetComponent<CoveredItemBump>(out bump)) { gameObject.AddComponent<CoveredItemBump>(); }
            }
            m_pos = transform.position;
            // Clearing here resets the seen materials for this pass. On the shared empty sentinel
            // it does nothing.
            m_seenMaterials.Clear();
            s_covered.Clear();
            GetComponentsInChildren<MeshRenderer>(false, s_renderers);
            for (int i = 0; i < s_renderers.Count; i++)
            {
                MeshRenderer r = s_renderers[i];
                string refusal = TryCover(r);
                if (refusal == null) { s_covered.Add(r); }
                else if (refusal.Length > 0) { Refused(refusal); RefusedByPrefab(Verdict?.Name, r, refusal); }
                // A look set found on any renderer stops the scan, because the whole object is
                // handed back.
                if (m_lookHeld) { break; }
            }
            RestoreBornOff();
            if (m_lookHeld)
            {
                // Counted here so the single decrement in ReleaseEntries stays balanced.
                if (m_entries.Count > 0) { CoveredObjects++; }
                Release();
                m_lastExit = ExitLookHeld;
                return;
            }
            if (s_covered.Count > 0)
            {
                // A LOD group is only turned off when every renderer it lists
                // is covered.
                GetComponentsInChildren<LODGroup>(false, s_groups);
                // Example: a group listing renderers A and B with only A covered stays enabled. A
                // group whose listed renderers are all null is skipped because any stays false.
                for (int i = 0; i < s_groups.Count; i++)
                {
                    LODGroup g = s_groups[i];
                    if (g == null || !g.enabled) { continue; }
                    bool all = true, any = false;
                    LOD[] lods = g.GetLODs();
                    foreach (LOD lod in lods)
                    {
                        if (lod.renderers == null) { continue; }
                        foreach (Renderer r in lod.renderers)
                        {
                            if (r == null) { continue; }
                            any = true;
                            if (!s_covered.Contains(r)) { all = false; break; }
                        }
                    }
                    if (any && all)
                    {
                        g.enabled = false;
                        OwnLodsOff().Add(g);
                    }
                }
            }
            // The object counts as covered only when at least one entry was added. ReleaseEntries
            // makes the matching decrement.
            if (m_entries.Count > 0)
            {
                CoveredObjects++;
                CoveragePatches.SayEngagedOnce(Verdict);
                ComputeReach();
                CoverageReach.File(this);
            }
            m_lastExit = m_entries.Count > 0 ? ExitCovered
                       : s_renderers.Count == 0 ? ExitNoRenderer
                       : ExitRefused;
            m_signature = Signature(out m_signatureCount);
        }

        /// <summary>
        /// A renderer found in m_bornOff is taken out of the born-off tracking before the attempt.
        /// If the attempt is refused, it is switched back on here, because the final RestoreBornOff
        /// no longer lists it.
        /// </summary>
        private string TryCover(MeshRenderer r)
        {
            bool born = r != null && m_bornOff.Count > 0 && m_bornOff.Remove(r);
            if (born)
            {
                s_bornPending.Remove(r);
            }
            string refusal = TryCoverPart(r, born);
            if (refusal != null && born && r != null && !r.enabled)
            {
                r.enabled = true;
                PrefabCoverage.BornRestored++;
            }
            return refusal;
        }

        /// <summary>
        /// The MineRock lookup runs only once per object. A renderer is skipped when the base model
        /// is active, the renderer has a Collider and it sits under the area root, or under this
        /// transform when there is no area root.
        /// </summary>
        private bool RockAreaHiddenByVanilla(MeshRenderer r)
        {
            if (!m_rockLooked)
            {
                m_rockLooked = true;
                m_rock = GetComponent<MineRock>();
            }
            if (m_rock == null || m_rock.m_baseModel == null || !m_rock.m_baseModel.activeSelf) { return false; }
            Collider col;
            if (!r.TryGetComponent<Collider>(out col)) { return false; }
            return r.transform.IsChildOf(m_rock.m_areaRoot != null ? m_rock.m_areaRoot.transform : transform);
        }

        // Registers every submesh of one renderer with the batches and hides
        // the renderer. Returns null when covered, an empty string for a
        // silent skip, or the refusal reason.
        private string TryCoverPart(MeshRenderer r, bool born)
        {
            // Disabled renderers are only accepted when born off, and forceRenderingOff renderers
            // are never taken. Both cases are silent skips.
            if (r == null || (!r.enabled && !born) || r.forceRenderingOff) { return ""; }
            if (Verdict != null && Verdict.Kind == CoverageRules.Kind.MineRock && RockAreaHiddenByVanilla(r)) { return ""; }
            Transform root = transform;
            if (Cluster && !StaticClusters.StaticPart(r.transform, root))
            {
                return "networked, animated or physics part (stays Unity's)";
            }
            if (Verdict != null && Verdict.ExcludedPaths.Count > 0
                && Verdict.ExcludedPaths.Contains(CoverageRules.PathOf(root, r.transform)))
            {
                return "changes at runtime (material variation / animator / fader)";
            }
            if (CoverageRules.IsLowTwin(r)) { return ""; }
            MeshFilter filter = r.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) { return "no mesh"; }
            if (Verdict != null && Verdict.Kind == CoverageRules.Kind.MineRock5
                && !mesh.name.StartsWith("EBM intact rock", StringComparison.Ordinal))
            {
                return "fractured rock with its own mesh (damaged, or BakeIntactRocks off)";
            }
            // Materials are recorded as seen before any validation, so AnySeenMaterialReads also
            // covers renderers refused below.
            r.GetSharedMaterials(s_materials);
            for (int i = 0; i < s_materials.Count; i++)
            {
                if (s_materials[i] != null) { OwnSeen().Add(s_materials[i]); }
            }
            // One material per submesh slot is required, and fewer materials than submeshes is
            // allowed. For example, 3 materials on a 2-submesh mesh are refused, and so is a
            // renderer with no materials.
            if (s_materials.Count == 0 || s_materials.Count > mesh.subMeshCount)
            {
                return "material count does not match the mesh's submeshes";
            }
            if (CoveragePatches.LookSetOn(transform.gameObject, s_materials) || CoveragePatches.LookSetOn(r.gameObject, s_materials))
            {
                // Setting m_lookHeld makes Refresh stop and hand the object back, and later
                // refreshes exit early until ReleaseLookHold.
                m_lookHeld = true;
                Count("look hold: MaterialMan value set (handed back)");
                return "per-object MaterialMan look (held until cleared)";
            }
            for (int i = 0; i < s_materials.Count; i++)
            {
                if (s_materials[i] == null) { return "missing material"; }
                if (!IndirectBatches.Accepts(s_materials[i]))
                {
                    return "no indirect variant for shader " + (s_materials[i].shader != null ? s_materials[i].shader.name : "?");
                }
            }
            IndirectLodRange range;
            // A renderer without a culling range is skipped silently.
            if (!CoverageRules.RangeFor(r, out range)) { return ""; }
            Matrix4x4 matrix = r.transform.localToWorldMatrix;
            EbmIndirect.NoteCoveredRenderer(r, mesh);
            EbmIndirect.SetCoveredContext(transform, r);
            s_added.Clear();
            for (int slot = 0; slot < s_materials.Count; slot++)
            {
                int handle = IndirectBatches.Add(mesh, slot, s_materials[slot], in matrix, r.shadowCastingMode, r.gameObject.layer, in range);
                // A failed slot rolls back the slots already added for this renderer, so no
                // partial registration is left behind.
                if (handle < 0)
                {
                    for (int k = 0; k < s_added.Count; k++) { IndirectBatches.Remove(s_added[k]); }
                    return "refused by IndirectBatches.Add";
                }
                s_added.Add(handle);
            }
            // A born-off renderer's box is computed from the mesh bounds and the transform matrix.
            // Other renderers use their own bounds.
            Bounds bounds = born ? WorldBounds(mesh.bounds, in matrix) : r.bounds;
            // Born-off renderers are always hidden with enabled = false, whatever the hide mode.
            bool disable = DisableMode | born;
            if (disable)
            {
                r.enabled = false;
                DisabledNow++;
                s_disabledByUs.Add(r);
            }
            else
            {
                r.forceRenderingOff = true;
            }
            OwnEntries().Add(new Entry
            {
                Renderer = r,
                Handles = s_added.ToArray(),
                Range = range,
                Disabled = disable,
                Bounds = bounds,
                Mesh = mesh,
                Mats = s_materials.ToArray(),
                Matrix = matrix,
                Shadows = r.shadowCastingMode,
                Layer = r.gameObject.layer
            });
            CoveredRenderers++;
            Handles += s_added.Count;
            EbmCreatureVerify.NoteCovered(r);
            CoveredPartWatch watch;
            // Attaches the watcher once per renderer GameObject.
            if (!r.TryGetComponent<CoveredPartWatch>(out watch))
            {
                r.gameObject.AddComponent<CoveredPartWatch>();
            }
            return null;
        }

        private void Release()
        {
            ReleaseEntries();
        }

        /// <summary>
        /// Besides releasing the entries, re-enables any born-off renderers that are still waiting.
        /// </summary>
        internal void GateRelease()
        {
            Release();
            RestoreBornOff();
        }

        // World-space box of a local box under a transform matrix.
        static Bounds WorldBounds(Bounds local, in Matrix4x4 m)
        {
            // Each world extent is the sum of the absolute matrix columns scaled by the local
            // extents. For example, a 90 degree turn about Y maps extents (1,2,3) to (3,2,1).
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 ex = new Vector3(Mathf.Abs(m.m00), Mathf.Abs(m.m10), Mathf.Abs(m.m20)) * e.x
                       + new Vector3(Mathf.Abs(m.m01), Mathf.Abs(m.m11), Mathf.Abs(m.m21)) * e.y
                       + new Vector3(Mathf.Abs(m.m02), Mathf.Abs(m.m12), Mathf.Abs(m.m22)) * e.z;
            return new Bounds(c, 2f * ex);
        }

        /// <summary>
        /// Undoes a registration in this order: unfile from CoverageReach, clear the parked state,
        /// re-enable the LOD groups, unwind the level-off counters, show the renderers, then remove
        /// the handles. Parked and level-off entries carry s_noHandles, so they remove nothing and
        /// subtract zero from Handles.
        /// </summary>
        private void ReleaseEntries()
        {
            if (m_entries.Count == 0 && m_lodsOff.Count == 0) { return; }
            CoverageReach.Unfile(this);
            if (m_parked)
            {
                m_parked = false;
                CoverageReach.NoteParked(this, false, m_parkedSlots);
                m_parkedSlots = 0;
            }
            for (int i = 0; i < m_lodsOff.Count; i++)
            {
                if (m_lodsOff[i] != null) { m_lodsOff[i].enabled = true; }
            }
            m_lodsOff.Clear();
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (m_entries[i].LevelOff)
                {
                    LevelsOff--;
                    LevelSlotsOff -= m_entries[i].Mats.Length;
                }
            }
            for (int i = 0; i < m_entries.Count; i++)
            {
                Entry e = m_entries[i];
                if (e.Disabled)
                {
                    DisabledNow--;
                    if (e.Renderer != null) { s_disabledByUs.Remove(e.Renderer); }
                    else { s_disabledByUs.RemoveWhere(x => x == null); }
                }
                if (e.Renderer == null) { continue; }
                EbmCreatureVerify.NoteReleased(e.Renderer);
                if (e.Disabled) { e.Renderer.enabled = true; }
                else { e.Renderer.forceRenderingOff = false; }
            }
            // Handle removal is attempted only while the batches or their tables are live. The
            // counters drop regardless.
            bool live = IndirectBatches.Active;
            live |= IndirectBatches.TablesLive;
            for (int i = 0; i < m_entries.Count; i++)
            {
                Entry e = m_entries[i];
                if (live)
                {
                    for (int h = 0; h < e.Handles.Length; h++)
                    {
                        try
                        {
                            IndirectBatches.Remove(e.Handles[h]);
                        }
                        catch (Exception ex)
                        {
                            EasyBakeLog.Debug(string.Format("[Coverage] remove of handle {0} for {1} failed: {2}",
                                e.Handles[h], Verdict?.Name, ex.Message));
                        }
                    }
                }
                CoveredRenderers--;
                Handles -= e.Handles.Length;
            }
            if (m_entries.Count > 0) { CoveredObjects--; }
            m_entries.Clear();
        }

        /// <summary>
        /// Coalesces part changes into one refresh, either queued for FlushPending when batching is
        /// on or deferred through Invoke.
        /// </summary>
        internal void PartActivityChanged()
        {
            if (m_refreshQueued || !m_started) { return; }
            m_refreshQueued = true;
            if (Batched)
            {
                Enqueue(ref m_pendPart);
                return;
            }
            Invoke("QueuedRefresh", 0f);
        }

        private void QueuedRefresh()
        {
            m_refreshQueued = false;
            Count("a covered part switched on/off (CoveredPartWatch)");
            CountPartToggle(Verdict?.Name);
            Refresh();
        }

        private static void CountPartToggle(string name)
        {
            name = name ?? "?";
            int n;
            PartToggleByPrefab.TryGetValue(name, out n);
            // New names stop being added once 64 distinct names exist, while existing names keep
            // counting.
            if (n > 0 || PartToggleByPrefab.Count < 64)
            {
                PartToggleByPrefab[name] = n + 1;
            }
        }

        internal void Contested()
        {
            ContestedObjects++;
            HandBackForGood("a covered renderer was drawn by Unity again (another path turned it back on)");
        }

        internal bool Covers(Renderer r)
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (m_entries[i].Renderer == r) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Tests only the entry for this renderer. Its stored bounds must pass the frustum planes
        /// first. The projected height is WorldSize / (2 · dist · tan(fov/2)) · lodBias, and the
        /// distance is clamped to at least 0.01. For example, WorldSize 2 at distance 10 with a 60
        /// degree field of view and bias 1 gives about 0.173. It counts as drawn when EndHeight ≤
        /// 0.173 &lt; StartHeight. An entry without a range is always drawn once inside the
        /// frustum.
        /// </summary>
        internal bool WouldBeDrawn(Renderer r, Camera cam, Plane[] planes)
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                if (m_entries[i].Renderer != r) { continue; }
                if (!GeometryUtility.TestPlanesAABB(planes, m_entries[i].Bounds)) { return false; }
                IndirectLodRange range = m_entries[i].Range;
                if (range.WorldSize <= 0f) { return true; }
                float dist = Mathf.Max(0.01f, Vector3.Distance(cam.transform.position, range.ReferencePointWorld));
                float height = range.WorldSize / (2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * QualitySettings.lodBias;
                return height >= range.EndHeight && height < range.StartHeight;
            }
            return false;
        }

        /// <summary>
        /// Reads each renderer's current shared materials, not the Mats recorded in the entry.
        /// </summary>
        internal bool ReadsProperty(int nameId)
        {
            for (int i = 0; i < m_entries.Count; i++)
            {
                MeshRenderer r = m_entries[i].Renderer;
                if (r == null) { continue; }
                r.GetSharedMaterials(s_materials);
                for (int k = 0; k < s_materials.Count; k++)
                {
                    if (s_materials[k] != null && s_materials[k].HasProperty(nameId)) { return true; }
                }
            }
            return false;
        }

        private static void RefusedByPrefab(string prefab, MeshRenderer r, string why)
        {
            if (!EasyBakeLog.DebugOn()) { return; }
            string key = (prefab ?? "?") + "/" + (r != null ? r.name : "?") + ": " + why;
            int n;
            RefusalsByPrefab.TryGetValue(key, out n);
            if (n > 0 || RefusalsByPrefab.Count < 128)
            {
                RefusalsByPrefab[key] = n + 1;
            }
        }

        private static void Refused(string why)
        {
            int n;
            RendererRefusals.TryGetValue(why, out n);
            // New reasons stop being added once 48 keys exist, while existing reasons keep
            // counting.
            if (n == 0 && RendererRefusals.Count >= 48) { return; }
            RendererRefusals[why] = n + 1;
        }

        internal static void ReleaseEverything()
        {
            // Iterates over a copy of Live.
            foreach (CoveredObject obj in new List<CoveredObject>(Live))
            {
                if (obj != null)
                {
                    obj.Release();
                    obj.RestoreBornOff();
                }
            }
        }

        internal static void RefreshEverything()
        {
            // A copy is needed because Refresh can remove the object from Live on the suppressed
            // path, and changing a HashSet while enumerating it throws.
            foreach (CoveredObject obj in new List<CoveredObject>(Live))
            {
                if (obj != null)
                {
                    obj.Refresh();
                }
            }
        }
    }
}
