using System;
using System.Collections.Generic;
using Unity.Jobs;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect;

/// <summary>Hashed spatial grid over every live indirect batch's bounds, keyed on XZ cells
/// of <see cref="CellSize"/> metres.
///
/// <para>A cull tests each cell's merged bounds once per view and only then the cell's
/// entries, so a cell every view rejects costs one test instead of one per batch. The
/// per-entry tests that follow give the same per-(view, batch) answer as testing each
/// batch on its own.</para></summary>
internal sealed class IndirectCells
{
    /// <summary>Coarse on purpose: bigger cells are fewer tests and a lower rejection rate.</summary>
    internal const float CellSize = 64f;
    private const float InvCellSize = 1f / CellSize;

    /// <summary>Past this many dirty cells the list is dropped and the whole grid counts
    /// as dirty.</summary>
    private const int MaxDirty = 256;

    /// <summary>Below this many cells the fused cull stays on the calling thread.</summary>
    private const int MinCellsForJob = 8;

    private readonly Cell[] _dirty = new Cell[MaxDirty];
    private int _dirtyCount;
    private bool _dirtyAll = true;

    /// <summary>The dirty list is only kept while this is set. Off, every add/remove only
    /// flags the whole grid dirty.</summary>
    internal bool TrackDirty;

    private int _cellCount;
    private int _batchCount;

    /// <summary>Bumped on every change to the grid.</summary>
    internal int Version;

    /// <summary>
    /// With 10 cells, DirtyMergeable allows 5 dirty cells but not 6.
    /// </summary>
    internal int DirtyCount => _dirtyCount;

    /// <summary>A merge over the dirty cells can stand in for the full pass: tracking is on,
    /// the list did not overflow (<c>_dirtyAll</c> is also the construction sentinel), and
    /// fewer than half of the cells are dirty.</summary>
    internal bool DirtyMergeable => TrackDirty && !_dirtyAll && !(_dirtyCount * 2 > _cellCount);

    private void MarkDirty(Cell cell)
    {
        if (!TrackDirty)
        {
            _dirtyAll = true;
            return;
        }
        // InDirty keeps a cell from being listed twice. Once the whole grid is dirty, the list is
        // not extended.
        if (_dirtyAll || cell.InDirty)
            return;
        if (_dirtyCount == MaxDirty)
        {
            // Past the cap the list is never kept half full; the whole grid counts as
            // dirty instead.
            _dirtyAll = true;
            return;
        }
        cell.InDirty = true;
        _dirty[_dirtyCount++] = cell;
    }

    /// <summary>Consume the dirty list in O(dirty), never O(cells).</summary>
    internal void DirtyReset()
    {
        for (int i = 0; i < _dirtyCount; i++)
        {
            _dirty[i].InDirty = false;
            _dirty[i] = null;
        }
        _dirtyCount = 0;
        // With tracking on, a reset leaves the grid clean so later adds build a list. With
        // tracking off, the grid stays wholly dirty.
        _dirtyAll = !TrackDirty;
    }

    internal int BatchCount => _batchCount;
    internal int CellCount => _cellCount;

    /// <summary>Largest distance from <paramref name="p"/> to the farthest corner of any
    /// non-empty cell.</summary>
    internal float FarthestCornerFrom(Vector3 p)
    {
        // A grid with no non-empty cell returns 0.
        float farthest = 0f;
        for (int i = 0; i < _cellCount; i++)
        {
            var cell = _cells[i];
            if (cell.Count == 0)
                continue;
            float d = FarthestDistance(p, cell.Min, cell.Max);
            if (d > farthest)
                farthest = d;
        }
        return farthest;
    }

    internal void Add(int batch, Vector3 boundsMin, Vector3 boundsMax, float lodEndDistance)
        => Add(batch, (boundsMin + boundsMax) * 0.5f, boundsMin, boundsMax, lodEndDistance);

    internal void Add(int batch, Vector3 position, Vector3 boundsMin, Vector3 boundsMax,
        float lodEndDistance)
        => Add(batch, position, boundsMin, boundsMax, lodEndDistance, 0f);

    /// <summary>A batch's cell is the cell of <paramref name="position"/>; its bounds widen
    /// that cell's bounds and the batch's entry in it. <see cref="Remove"/> must be given
    /// the same position.</summary>
    internal void Add(int batch, Vector3 position, Vector3 boundsMin, Vector3 boundsMax,
        float lodEndDistance, float lodStartDistance)
    {
        // Version changes even when the call then throws.
        Version++;
        if (batch < 0)
            throw new ArgumentOutOfRangeException(nameof(batch));
        // Rows are indexed by batch, so output arrays must be at least BatchCount wide after any
        // Add.
        if (batch >= _batchCount)
            _batchCount = batch + 1;

        // Only X and Z decide the cell; height only widens the cell's bounds.
        long key = KeyOf(position);
        Cell cell;
        if (!_cellOfKey.TryGetValue(key, out cell))
        {
            // Index is the cell's slot in _cells and stays valid until Compact renumbers the
            // cells.
            cell = new Cell { Key = key, Index = _cellCount };
            _cellOfKey.Add(key, cell);
            if (_cellCount == _cells.Length)
                Array.Resize(ref _cells, _cells.Length * 2);
            _cells[_cellCount++] = cell;
        }
        MarkDirty(cell);

        var size = boundsMax - boundsMin;
        // Half the box diagonal. Example: a 2 × 2 × 1 box has radius 1.5.
        float radius = size.magnitude * 0.5f;

        // First member seeds the bounds; replacing every slot would work too, but a
        // sentinel box needs a test for "empty" on every later access.
        if (cell.Count == 0)
        {
            cell.Min = boundsMin;
            cell.Max = boundsMax;
        }
        else
        {
            cell.Min = Vector3.Min(cell.Min, boundsMin);
            cell.Max = Vector3.Max(cell.Max, boundsMax);
        }
        cell.Count++;

        // Adding a batch to the same cell again merges it into its entry and only raises the
        // entry's count. Remove undoes one add at a time.
        int ei;
        if (!cell.EntryOfBatch.TryGetValue(batch, out ei))
        {
            if (cell.EntryCount == cell.Entries.Length)
                Array.Resize(ref cell.Entries, cell.Entries.Length * 2);
            ei = cell.EntryCount++;
            cell.EntryOfBatch.Add(batch, ei);
            cell.Entries[ei] = new Entry
            {
                Batch = batch,
                Count = 1,
                LodEnd = lodEndDistance,
                LodStart = lodStartDistance,
                MaxRadius = radius,
                Min = boundsMin,
                Max = boundsMax,
            };
            return;
        }

        // A start of 0 means no start cut. Because the smallest start wins, one such member turns
        // the cut off for the whole entry.
        ref var entry = ref cell.Entries[ei];
        entry.Count++;

        // Widest reach of any member: 0 means unbounded, and one unbounded member keeps
        // the entry unbounded.
        static float Widest(float a, float b) => a <= 0f || b <= 0f ? 0f : Mathf.Max(a, b);
        // Example: Widest(50, 80) is 80 and Widest(50, 0) is 0.
        entry.LodEnd = Widest(entry.LodEnd, lodEndDistance);

        // The nearest start of any member wins.
        if (lodStartDistance < entry.LodStart)
            entry.LodStart = lodStartDistance;
        // MaxRadius is the largest single member's half-diagonal, not the merged box's, so the
        // screen cut judges by the biggest member.
        if (radius > entry.MaxRadius)
            entry.MaxRadius = radius;
        entry.Min = Vector3.Min(entry.Min, boundsMin);
        entry.Max = Vector3.Max(entry.Max, boundsMax);
    }

    internal void Remove(int batch, Vector3 position)
    {
        // Version changes even when nothing is found.
        Version++;
        Cell cell;
        // A position in a different cell from the one given to Add finds nothing, and the call
        // does nothing.
        if (!_cellOfKey.TryGetValue(KeyOf(position), out cell))
            return;

        int ei;
        if (!cell.EntryOfBatch.TryGetValue(batch, out ei))
            return;

        // Swap-remove keeps the entries dense. The moved entry's index in EntryOfBatch is
        // rewritten, and entry order changes.
        if (--cell.Entries[ei].Count == 0)
        {
            cell.EntryOfBatch.Remove(batch);
            int last = --cell.EntryCount;
            if (ei != last)
            {
                cell.Entries[ei] = cell.Entries[last];
                cell.EntryOfBatch[cell.Entries[ei].Batch] = ei;
            }
            // Cleared so the freed slot holds no stale batch.
            cell.Entries[last] = default;
        }

        // Bounds are not shrunk here; Compact() recomputes them and drops empty cells.
        if (cell.Count > 0)
            cell.Count--;
    }

    /// <summary>Drop empty cells and recompute each surviving cell's bounds from its
    /// entries only, so no removed batch's box is kept.</summary>
    internal void Compact()
    {
        Version++;

        // Every cell is about to be swept, so the whole grid counts as dirty.
        ClearDirtyList();
        // Cells are compacted in place and renumbered, so indexes held in the dirty list before
        // this would point at other cells.
        int write = 0;
        int maxBatch = -1;
        for (int i = 0; i < _cellCount; i++)
        {
            var c = _cells[i];
            if (c.Count == 0 || c.EntryCount == 0)
            {
                // Dropping the key means a later Add at that spot starts a fresh cell with seeded
                // bounds.
                _cellOfKey.Remove(c.Key);
                continue;
            }

            var min = c.Entries[0].Min;
            var max = c.Entries[0].Max;
            for (int e = 0; e < c.EntryCount; e++)
            {
                min = Vector3.Min(min, c.Entries[e].Min);
                max = Vector3.Max(max, c.Entries[e].Max);
                if (c.Entries[e].Batch > maxBatch)
                    maxBatch = c.Entries[e].Batch;
            }
            c.Min = min;
            c.Max = max;
            c.Index = write;
            _cells[write++] = c;
        }
        for (int i = write; i < _cellCount; i++)
            _cells[i] = null;
        _cellCount = write;
        // Exactly one past the highest surviving batch — rows index by batch, so gaps stay
        // as all-false rows (hidden).
        _batchCount = maxBatch + 1;
    }

    private void ClearDirtyList()
    {
        for (int i = 0; i < _dirtyCount; i++)
        {
            _dirty[i].InDirty = false;
            _dirty[i] = null;
        }
        _dirtyCount = 0;
        _dirtyAll = true;
    }

    internal void Clear()
    {
        Version++;
        ClearDirtyList();
        _cellOfKey.Clear();
        // Only the used prefix is cleared; the array keeps its grown length.
        Array.Clear(_cells, 0, _cellCount);
        _cellCount = 0;
        _batchCount = 0;
    }

    /// <summary>Pairs set by the current fused call.</summary>
    private int _fusedSet;

    /// <summary>Entries the fused cull skipped because every row that sees their cell had
    /// already marked them.</summary>
    internal long _skipped;

    /// <summary>The fused call's loop state, read by <see cref="FusedCell"/> on whichever
    /// thread runs it.</summary>
    private FusedArgs _fused;

    private sealed class FusedArgs
    {
        public UnityEngine.Plane[] ViewPlanes, FacePlanes;
        public Vector4[] CascSpheres, LightSpheres;
        public bool[] ViewOut, FaceOut;
        public int ViewCount, CascCount, CascRow, LightCount, LightRow, FaceViews;
        public int Width, C0, L0, F0, Seen;
        public float MinScreen, ProjectionY, Margin, LodK;
        public Vector3 LightDir, CameraPos;
        public bool ScreenCut, Swept;
    }

    private static IndirectCells s_fusedOwner;
    [ThreadStatic] private static bool[] t_seen;
    [ThreadStatic] private static bool[] t_inside;

    /// <summary>
    /// With no config entry, the fast skip is on.
    /// </summary>
    internal static bool FastSkipOn => BelriNiaPlugin.IndirectCellFastSkip == null || BelriNiaPlugin.IndirectCellFastSkip.Value;

    /// <summary>True when every row that sees the current cell already has batch
    /// <paramref name="b"/> marked, so testing it again would set nothing.</summary>
    private static bool AllMarked(bool[] seen, int b, int width, int viewCount,
        int cascCount, int cascRow, int lightCount, int lightRow, int faceViews,
        bool[] viewOut, bool[] faceOut, int c0, int l0, int f0)
    {
        for (int v = 0; v < viewCount; v++)
            if (seen[v] && !viewOut[v * width + b]) return false;
        for (int s = 0; s < cascCount; s++)
            if (seen[c0 + s] && !viewOut[(cascRow + s) * width + b]) return false;
        for (int s = 0; s < lightCount; s++)
            if (seen[l0 + s] && !viewOut[(lightRow + s) * width + b]) return false;
        for (int f = 0; f < faceViews; f++)
            if (seen[f0 + f] && !faceOut[f * width + b]) return false;
        return true;
    }

    /// <summary>Runs <see cref="FusedCell"/> for one cell on a worker thread, with
    /// thread-local scratch sized to the call's row count.</summary>
    private struct FusedCellJob : IJobParallelFor
    {
        public void Execute(int ci)
        {
            var cells = s_fusedOwner;
            int seen = cells._fused.Seen;
            if (t_seen == null || t_seen.Length < seen)
            {
                // At least 32 slots so that small calls do not reallocate. t_inside gets the same
                // length, so every view on a worker can use the whole-cell shortcut.
                t_seen = new bool[Math.Max(seen, 32)];
                t_inside = new bool[t_seen.Length];
            }
            cells.FusedCell(ci, t_seen, t_inside);
        }
    }

    /// <summary>Cull views, cascade spheres, light spheres and face views in one walk over
    /// the cells, one <see cref="FusedCell"/> per cell, spread over worker jobs when
    /// enabled and there are enough cells. With <paramref name="mergeDirty"/> the rows are
    /// not cleared and only the dirty cells are visited. Returns the number of (row, batch)
    /// pairs this call set.</summary>
    internal int CullFused(
        UnityEngine.Plane[] viewPlanes, int viewCount,
        float minScreenFraction, float projectionScaleY, bool[] viewOut,
        Vector4[] cascSpheres, int cascCount, Vector3 lightDir, int cascRow,
        Vector4[] lightSpheres, int lightCount, int lightRow, float margin,
        UnityEngine.Plane[] facePlanes, int faceViews, bool[] faceOut,
        Vector3 cameraPos, float lodScale, bool mergeDirty = false)
    {
        int width = _batchCount;
        // With no batches there is nothing to mark, and the arrays are neither checked nor
        // cleared.
        if (width == 0) return 0;
        if (viewCount < 0 || cascCount < 0 || lightCount < 0 || faceViews < 0)
            throw new ArgumentOutOfRangeException(nameof(viewCount));
        if (viewCount > 0 && (viewPlanes == null || viewPlanes.Length < viewCount * 6))
            throw new ArgumentException("viewPlanes needs 6 per view", nameof(viewPlanes));
        if (faceViews > 0 && (facePlanes == null || facePlanes.Length < faceViews * 6))
            throw new ArgumentException("facePlanes needs 6 per view", nameof(facePlanes));
        // viewOut holds the view rows from row 0 and the cascade and light rows from their own
        // start rows. Its length must reach the last of these rows. Example: 2 views, 4 cascades
        // at row 2 and width 100 need 600 slots.
        int maxRow = Math.Max(viewCount, Math.Max(cascCount > 0 ? cascRow + cascCount : 0, lightCount > 0 ? lightRow + lightCount : 0));
        if (viewOut == null || viewOut.Length < maxRow * width)
            throw new ArgumentException("viewOut is too small", nameof(viewOut));
        if (faceViews > 0 && (faceOut == null || faceOut.Length < faceViews * width))
            throw new ArgumentException("faceOut is too small", nameof(faceOut));

        // Rows are only cleared on a full pass. A merge keeps earlier marks and adds to them.
        if (!mergeDirty)
        {
            if (viewCount > 0)
                Array.Clear(viewOut, 0, viewCount * width);
            if (cascCount > 0)
                Array.Clear(viewOut, cascRow * width, cascCount * width);
            if (lightCount > 0)
                Array.Clear(viewOut, lightRow * width, lightCount * width);
            if (faceViews > 0)
                Array.Clear(faceOut, 0, faceViews * width);
        }

        // seen is laid out as [views | cascades | lights | faces]. Example: 2 views, 4 cascades, 1
        // light and 6 face views give c0 2, l0 6, f0 7 and seen 13.
        int c0 = viewCount, l0 = c0 + cascCount, f0 = l0 + lightCount, seen = f0 + faceViews;
        if (seen == 0) return 0;
        if (_cellSeenBy.Length < seen)
            _cellSeenBy = new bool[Math.Max(seen, _cellSeenBy.Length * 2)];

        var ctx = _fused ?? (_fused = new FusedArgs());
        ctx.ViewPlanes = viewPlanes; ctx.ViewCount = viewCount;
        ctx.MinScreen = minScreenFraction; ctx.ProjectionY = projectionScaleY; ctx.ViewOut = viewOut;
        ctx.CascSpheres = cascSpheres; ctx.CascCount = cascCount; ctx.LightDir = lightDir; ctx.CascRow = cascRow;
        ctx.LightSpheres = lightSpheres; ctx.LightCount = lightCount; ctx.LightRow = lightRow; ctx.Margin = margin;
        ctx.FacePlanes = facePlanes; ctx.FaceViews = faceViews; ctx.FaceOut = faceOut;
        ctx.CameraPos = cameraPos; ctx.Width = width; ctx.C0 = c0; ctx.L0 = l0; ctx.F0 = f0;
        ctx.ScreenCut = minScreenFraction > 0f && projectionScaleY > 0f;
        // A zero light direction turns the sweep off, leaving a plain sphere test.
        ctx.Swept = lightDir.sqrMagnitude > 0f;
        // A non-positive LOD scale falls back to 1.
        ctx.LodK = lodScale > 0f ? lodScale : 1f;
        ctx.Seen = seen;

        _fusedSet = 0;

        if (mergeDirty)
        {
            // Only the listed cells are visited, so this covers every change only while
            // DirtyMergeable holds. The merge always runs on the calling thread.
            for (int i = 0; i < _dirtyCount; i++)
                FusedCell(_dirty[i].Index, _cellSeenBy, _cellInside);
            return _fusedSet;
        }
        if (BelriNiaPlugin.IndirectCellsJob != null && BelriNiaPlugin.IndirectCellsJob.Value && _cellCount >= MinCellsForJob)
        {
            // Workers reach the grid through this static, so only one jobbed fused cull can run at
            // a time. It is cleared only after Complete() has returned.
            s_fusedOwner = this;
            var job = new FusedCellJob();
            // Four cells per work item.
            job.Schedule(_cellCount, 4).Complete();
            s_fusedOwner = null;
        }
        else
            for (int ci = 0; ci < _cellCount; ci++)
                FusedCell(ci, _cellSeenBy, _cellInside);
        return _fusedSet;
    }

    private void FusedCell(int ci, bool[] seen, bool[] inside)
    {
        var ctx = _fused;
        var viewPlanes = ctx.ViewPlanes;
        var facePlanes = ctx.FacePlanes;
        var cascSpheres = ctx.CascSpheres;
        var lightSpheres = ctx.LightSpheres;
        var viewOut = ctx.ViewOut;
        var faceOut = ctx.FaceOut;
        int viewCount = ctx.ViewCount, cascCount = ctx.CascCount, cascRow = ctx.CascRow,
            lightCount = ctx.LightCount, lightRow = ctx.LightRow, faceViews = ctx.FaceViews,
            width = ctx.Width, c0 = ctx.C0, l0 = ctx.L0, f0 = ctx.F0;
        float minScreenFraction = ctx.MinScreen, projectionScaleY = ctx.ProjectionY,
            margin = ctx.Margin, lodK = ctx.LodK;
        var lightDir = ctx.LightDir;
        var cameraPos = ctx.CameraPos;
        bool screenCut = ctx.ScreenCut, swept = ctx.Swept;

        int marked = 0;
        long skippedLocal = 0;
        bool fastSkip = FastSkipOn;

        var cell = _cells[ci];
        if (cell.Count == 0 || cell.EntryCount == 0) return;

        var cBox = (cell.Min + cell.Max) * 0.5f;
        var eBox = (cell.Max - cell.Min) * 0.5f;
        float boxRadius = (cell.Max - cell.Min).magnitude * 0.5f;
        bool cellSeen = false;
        // On the calling thread the scratch is _cellInside, which stays at 8 slots, so only the
        // first eight views get the whole-cell shortcut. Worker scratch is at least Seen long.
        for (int s = 0; s < viewCount; s++)
        {
            bool v = BoxInPlanes(viewPlanes, s * 6, cBox, eBox);
            seen[s] = v;
            cellSeen |= v;
            // A view that holds the whole cell holds every entry in it, so the entries
            // can skip their own box test for that view.
            if (s < inside.Length)
                inside[s] = v && BoxFullyInPlanes(viewPlanes, s * 6, cBox, eBox);
        }
        for (int s = 0; s < cascCount; s++)
        {
            bool v = SphereReaches(cascSpheres[s], margin, swept, lightDir, cBox, boxRadius);
            seen[c0 + s] = v;
            cellSeen |= v;
        }
        for (int s = 0; s < lightCount; s++)
        {
            bool v = SphereReaches(lightSpheres[s], margin, false, Vector3.zero, cBox, boxRadius);
            seen[l0 + s] = v;
            cellSeen |= v;
        }
        for (int f = 0; f < faceViews; f++)
        {
            bool v = BoxInPlanes(facePlanes, f * 6, cBox, eBox);
            seen[f0 + f] = v;
            cellSeen |= v;
        }
        if (!cellSeen)
            return;

        // The cell box encloses every entry box: Add widens both with the same bounds, and Compact
        // rebuilds the cell from its entries. Its nearest distance is therefore a lower bound for
        // every entry, so it can reject an entry's LOD range before the entry's own distance is
        // computed.
        float nearest = NearestDistance(cameraPos, cell.Min, cell.Max);
        for (int k = 0; k < cell.EntryCount; k++)
        {
            ref var entry = ref cell.Entries[k];
            int b = entry.Batch;

            // Already marked in every row that sees this cell: testing again sets nothing.
            if (fastSkip && AllMarked(seen, b, width, viewCount, cascCount, cascRow,
                lightCount, lightRow, faceViews, viewOut, faceOut, c0, l0, f0))
            {
                // Rows are only ever set here, never cleared, so an entry already marked in every
                // seeing row can change nothing. This happens when the same batch has entries in
                // several cells.
                skippedLocal++;
                continue;
            }
            if (entry.LodEnd > 0f && nearest >= entry.LodEnd * lodK)
                continue;

            // Only LOD-bounded entries and the screen cut need the entry's own nearest
            // distance.
            float en = (entry.LodEnd > 0f || screenCut) ? NearestDistance(cameraPos, entry.Min, entry.Max) : 0f;
            if (entry.LodEnd > 0f && en >= entry.LodEnd * lodK)
                continue;

            // Dual of the LOD cut: an entry whose whole box is nearer than its start
            // distance is not drawn.
            if (entry.LodStart > 0f && FarthestDistance(cameraPos, entry.Min, entry.Max) < entry.LodStart * lodK * 0.9f)
                continue;

            // Too small on screen: dropped from the views only, shadows still cast.
            bool projected = screenCut && en > 0f
                && entry.MaxRadius * projectionScaleY < minScreenFraction * en;
            Vector3 entryCenter = (entry.Min + entry.Max) * 0.5f;
            Vector3 entryExtents = (entry.Max - entry.Min) * 0.5f;
            float entryRadius = (entry.Max - entry.Min).magnitude * 0.5f;
            if (!projected)
            {
                for (int v = 0; v < viewCount; v++)
                    if (seen[v])
                    {
                        int vi = v * width + b;
                        // && binds tighter than ||, so the whole-cell shortcut applies only with
                        // fast skip on. Views past the end of the inside scratch always take their
                        // own box test.
                        if (!viewOut[vi] && (fastSkip && v < inside.Length && inside[v] || BoxInPlanes(viewPlanes, v * 6, entryCenter, entryExtents)))
                        {
                            viewOut[vi] = true;
                            marked++;
                        }
                    }
            }
            for (int s = 0; s < cascCount; s++)
                if (seen[c0 + s])
                {
                    int si = (cascRow + s) * width + b;
                    if (!viewOut[si] && SphereReaches(cascSpheres[s], margin, swept, lightDir,
                        entryCenter, entryRadius))
                    {
                        viewOut[si] = true;
                        marked++;
                    }
                }
            for (int s = 0; s < lightCount; s++)
                if (seen[l0 + s])
                {
                    int si = (lightRow + s) * width + b;
                    if (!viewOut[si] && SphereReaches(lightSpheres[s], margin, false, Vector3.zero,
                        entryCenter, entryRadius))
                    {
                        viewOut[si] = true;
                        marked++;
                    }
                }
            for (int f = 0; f < faceViews; f++)
                if (seen[f0 + f])
                {
                    int fi = f * width + b;
                    if (!faceOut[fi] && BoxInPlanes(facePlanes, f * 6, entryCenter, entryExtents))
                    {
                        faceOut[fi] = true;
                        marked++;
                    }
                }
        }

        // Several workers may finish cells at once, so the totals are added atomically.
        System.Threading.Interlocked.Add(ref _fusedSet, marked);
        System.Threading.Interlocked.Add(ref _skipped, skippedLocal);
    }

    /// <summary>Cull bakes against a group of view frusta in <b>one pass</b>: the box
    /// tests run once per cell instead of once per batch, and only entries of a cell some
    /// view sees are tested on their own.
    /// <para><paramref name="outBatchVisible"/> is <c>viewCount × BatchCount</c>, one
    /// row per view.</para>
    /// <para>Returns the number of (view, batch) pairs this call set visible.</para></summary>
    internal int CullViews(Plane[] planes, int viewCount, Vector3 cameraPos,
        float lodScale, float minScreenFraction, bool[] outBatchVisible,
        float projectionScaleY = 0f)
    {
        if (viewCount <= 0) return 0;

        int width = _batchCount;
        if (planes == null || planes.Length < viewCount * 6)
            throw new ArgumentException("planes needs 6 per view", nameof(planes));
        if (outBatchVisible == null || outBatchVisible.Length < viewCount * width)
            throw new ArgumentException("outBatchVisible needs viewCount × BatchCount slots", nameof(outBatchVisible));
        if (_cellSeenBy.Length < viewCount)
            _cellSeenBy = new bool[Math.Max(viewCount, _cellSeenBy.Length * 2)];

        Array.Clear(outBatchVisible, 0, viewCount * width);

        bool screenCut = minScreenFraction > 0f && projectionScaleY > 0f;
        float scale = lodScale > 0f ? lodScale : 1f;
        int set = 0;

        for (int ci = 0; ci < _cellCount; ci++)
        {
            var cell = _cells[ci];
            if (cell.Count == 0 || cell.EntryCount == 0)
                continue;

            var cBox = (cell.Min + cell.Max) * 0.5f;
            var eBox = (cell.Max - cell.Min) * 0.5f;

            // One test per cell per view, done up front: a cell every view rejects is
            // the whole saving.
            bool cellSeen = false;
            for (int v = 0; v < viewCount; v++)
            {
                bool s = BoxInPlanes(planes, v * 6, cBox, eBox);
                _cellSeenBy[v] = s;
                cellSeen |= s;
            }
            if (!cellSeen)
                continue;

            // Lower bound for every entry's distance, for the same reason as in the fused cull.
            float nearest = NearestDistance(cameraPos, cell.Min, cell.Max);
            for (int k = 0; k < cell.EntryCount; k++)
            {
                ref var entry = ref cell.Entries[k];
                if (entry.LodEnd > 0f && nearest >= entry.LodEnd * scale)
                    continue;

                float en = (entry.LodEnd > 0f || screenCut) ? NearestDistance(cameraPos, entry.Min, entry.Max) : 0f;
                if (entry.LodEnd > 0f && en >= entry.LodEnd * scale)
                    continue;

                // The start cut keeps 10% slack. With LodStart 100 and scale 1, an entry is
                // dropped only when its farthest corner is under 90 m.
                if (entry.LodStart > 0f && FarthestDistance(cameraPos, entry.Min, entry.Max) < entry.LodStart * scale * 0.9f)
                    continue;

                // MaxRadius × projectionScaleY / en approximates the fraction of the screen the
                // entry covers. Example: radius 0.5, scale 1.7 and nearest 100 give 0.0085, which
                // is cut when the minimum is 0.01. A camera inside the box (en 0) is never cut.
                bool screenRejected = screenCut && en > 0f
                    && entry.MaxRadius * projectionScaleY < minScreenFraction * en;

                // Bake bounds measured once per entry.
                var eb = (entry.Min + entry.Max) * 0.5f;
                var ee = (entry.Max - entry.Min) * 0.5f;
                for (int v = 0; v < viewCount; v++)
                {
                    if (!_cellSeenBy[v]) continue;
                    if (screenRejected) continue;
                    int i = v * width + entry.Batch;
                    if (outBatchVisible[i]) continue; // another cell already proved it
                    if (!BoxInPlanes(planes, v * 6, eb, ee)) continue;
                    outBatchVisible[i] = true;
                    set++;
                }
            }
        }
        return set;
    }

    /// <summary>Shadow-caster cull for one or more spheres (cascades, lights): the same grid, tested as
    /// spheres instead of boxes. The margin grows every sphere; when <paramref name="lightDir"/> is not
    /// zero the test keeps what lies along the light within reach of the sphere.</summary>
    internal int CullSpheres(Vector4[] spheres, int count, Vector3 lightDir, float margin,
        bool[] outBatchVisible, int rowStart, Vector3 cameraPos, float lodScale)
    {
        int width = _batchCount;
        if (count <= 0 || width == 0)
            return 0;
        if (outBatchVisible == null || outBatchVisible.Length < (rowStart + count) * width)
            throw new ArgumentException("outBatchVisible is too small", nameof(outBatchVisible));
        // Only this call's rows are cleared; other rows in the array are kept.
        Array.Clear(outBatchVisible, rowStart * width, count * width);
        if (_cellSeenBy.Length < count)
            _cellSeenBy = new bool[Math.Max(count, _cellSeenBy.Length * 2)];

        bool swept = lightDir.sqrMagnitude > 0f;
        float scale = lodScale > 0f ? lodScale : 1f;
        int set = 0;
        for (int ci = 0; ci < _cellCount; ci++)
        {
            var cell = _cells[ci];
            if (cell.Count == 0 || cell.EntryCount == 0)
                continue;

            var center = (cell.Min + cell.Max) * 0.5f;
            float radius = (cell.Max - cell.Min).magnitude * 0.5f;

            bool any = false;
            for (int s = 0; s < count; s++)
            {
                bool v = SphereReaches(spheres[s], margin, swept, lightDir, center, radius);
                _cellSeenBy[s] = v;
                any |= v;
            }
            if (!any)
                continue;

            float nearest = NearestDistance(cameraPos, cell.Min, cell.Max);
            for (int k = 0; k < cell.EntryCount; k++)
            {
                ref var entry = ref cell.Entries[k];
                if (entry.LodEnd > 0f && nearest >= entry.LodEnd * scale)
                    continue;
                if (entry.LodEnd > 0f && NearestDistance(cameraPos, entry.Min, entry.Max) >= entry.LodEnd * scale)
                    continue;
                if (entry.LodStart > 0f && FarthestDistance(cameraPos, entry.Min, entry.Max) < entry.LodStart * scale * 0.9f)
                    continue;

                var ec = (entry.Min + entry.Max) * 0.5f;
                var es = (entry.Max - entry.Min).magnitude * 0.5f;
                for (int s = 0; s < count; s++)
                {
                    if (!_cellSeenBy[s])
                        continue;
                    int i = (rowStart + s) * width + entry.Batch;
                    if (outBatchVisible[i])
                        continue;
                    if (!SphereReaches(spheres[s], margin, swept, lightDir, ec, es))
                        continue;
                    outBatchVisible[i] = true;
                    set++;
                }
            }
        }
        return set;
    }

    /// <summary>True when the box lies fully on the inner side of all six planes.</summary>
    private static bool BoxFullyInPlanes(Plane[] planes, int start, Vector3 center, Vector3 extents)
    {
        for (int i = start; i < start + 6; i++)
        {
            var n = planes[i].normal;
            // r is the box's half-extent projected on the plane normal. The box is wholly inside
            // once the centre's signed distance is at least r.
            float r = Mathf.Abs(n.x) * extents.x + Mathf.Abs(n.y) * extents.y + Mathf.Abs(n.z) * extents.z;
            if (n.x * center.x + n.y * center.y + n.z * center.z + planes[i].distance < r)
                return false;
        }
        return true;
    }

    /// <summary>True when the sphere, grown by the caster margin, reaches the box's bounding
    /// sphere — directly without the sweep, and along the light otherwise.</summary>
    private static bool SphereReaches(Vector4 s, float margin, bool swept,
        Vector3 l, Vector3 c, float r)
    {
        // Both shapes are spheres, so reach is the grown sphere radius plus the box's
        // half-diagonal. A box counts when the centres are no farther apart than that.
        float reach = s.w + margin + r;
        float dx = c.x - s.x, dy = c.y - s.y, dz = c.z - s.z;
        float dist2 = dx * dx + dy * dy + dz * dz;
        if (!swept)
            return dist2 <= reach * reach;
        // t is the centre offset along l. dist2 - t*t is the squared distance from the line
        // through the sphere centre only when l has unit length. Any distance in the -l direction
        // passes; in the +l direction only up to reach passes.
        float t = dx * l.x + dy * l.y + dz * l.z;
        return dist2 - t * t <= reach * reach && t <= reach;
    }

    /// <summary>True unless the box lies fully on the outer side of one of the six planes.</summary>
    private static bool BoxInPlanes(Plane[] planes, int start, Vector3 center, Vector3 extents)
    {
        for (int i = start; i < start + 6; i++)
        {
            var n = planes[i].normal;
            float r = Mathf.Abs(n.x) * extents.x + Mathf.Abs(n.y) * extents.y + Mathf.Abs(n.z) * extents.z;
            // Only a box wholly outside one plane is rejected, so a box near a frustum corner can
            // pass while lying outside.
            if (n.x * center.x + n.y * center.y + n.z * center.z + planes[i].distance < -r)
                return false;
        }
        return true;
    }

    private static float FarthestDistance(Vector3 p, Vector3 min, Vector3 max)
    {
        // Per axis, the farther face is used. Example: a point at the origin and a box from
        // (-1,-2,-3) to (4,1,1) give 4, 2 and 3, so sqrt 29, about 5.39.
        float dx = Mathf.Max(Mathf.Abs(p.x - min.x), Mathf.Abs(max.x - p.x));
        float dy = Mathf.Max(Mathf.Abs(p.y - min.y), Mathf.Abs(max.y - p.y));
        float dz = Mathf.Max(Mathf.Abs(p.z - min.z), Mathf.Abs(max.z - p.z));
        return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static float NearestDistance(Vector3 p, Vector3 min, Vector3 max)
    {
        // Each axis is 0 inside its slab, so a point inside the box is at distance 0. Example:
        // point (10,0,0) and a box from 0 to 4 on each axis give 6.
        float dx = Mathf.Max(Mathf.Max(min.x - p.x, 0f), p.x - max.x);
        float dy = Mathf.Max(Mathf.Max(min.y - p.y, 0f), p.y - max.y);
        float dz = Mathf.Max(Mathf.Max(min.z - p.z, 0f), p.z - max.z);
        return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>XZ cell key: cell x in the high 32 bits, cell z in the low 32.</summary>
    private static long KeyOf(Vector3 p)
    {
        // FloorToInt, not truncation, so -10 m maps to cell -1 instead of sharing cell 0 with +10
        // m.
        long x = Mathf.FloorToInt(p.x * InvCellSize);
        long z = Mathf.FloorToInt(p.z * InvCellSize);
        // The z cell is masked to its low 32 bits so a negative z does not sign-extend over the x
        // half. Example: position (100, 0, -10) falls in cell x 1, z -1, giving key 0x1_FFFFFFFF.
        return (x << 32) ^ (z & 0xFFFFFFFFL);
    }

    private readonly Dictionary<long, Cell> _cellOfKey = new Dictionary<long, Cell>(256);
    private Cell[] _cells = new Cell[64];

    /// <summary>Per-row scratch: whether the current cell is seen by that row.</summary>
    private bool[] _cellSeenBy = new bool[8];

    /// <summary>Per-view scratch for the serial fused cull: whether the view holds the
    /// whole current cell.</summary>
    private bool[] _cellInside = new bool[8];

    private sealed class Cell
    {
        public long Key;
        public int Count;
        public Vector3 Min, Max;
        public Entry[] Entries = new Entry[4];
        public int EntryCount;

        public readonly Dictionary<int, int> EntryOfBatch = new Dictionary<int, int>(4);
        public int Index;
        public bool InDirty;
    }

    private struct Entry
    {
        public int Batch;
        public int Count;
        public float LodEnd, LodStart, MaxRadius;
        public Vector3 Min, Max;
    }
}
