using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake.Indirect
{
    // A min-heap of free indices; Push and Pop sift in log n, and PopBelow always hands out
    // the lowest free index.
    internal sealed class FreeSlots
    {
        private readonly List<int> _heap = new List<int>(1024);

        internal int Count => _heap.Count;

        internal void Clear()
        {
            _heap.Clear();
        }

        /// <summary>
        /// Sift-up keeps each parent no larger than its children. Duplicates are not detected:
        /// pushing a slot twice stores it twice.
        /// </summary>
        internal void Push(int slot)
        {
            _heap.Add(slot);
            for (int i = _heap.Count - 1; i > 0;)
            {
                int p = (i - 1) >> 1;
                if (_heap[p] <= _heap[i]) break;
                (_heap[p], _heap[i]) = (_heap[i], _heap[p]);
                i = p;
            }
        }

        // The lowest free slot below `limit` that is verifiably unclaimed. Slots popped on the way
        // (claimed ones, or ones at or above `limit`) are dropped from the heap.
        internal int PopBelow(int limit, uint[] inUse)
        {
            // Popped slots are never pushed back, so a slot at or above limit is lost from the
            // heap even if a later call passes a higher limit.
            while (_heap.Count > 0)
            {
                int s = Pop();
                if (s >= limit) continue;
                // Slots past the end of inUse count as unclaimed.
                if (s < inUse.Length && inUse[s] != 0) continue;
                return s;
            }
            // Returns -1 when no slot qualifies.
            return -1;
        }

        /// <summary>
        /// Requires Count &gt; 0. The last element moves to the root and sifts down; with one
        /// element the loop ends at once on an empty heap.
        /// </summary>
        private int Pop()
        {
            int top = _heap[0];
            int last = _heap.Count - 1;
            _heap[0] = _heap[last];
            _heap.RemoveAt(last);
            int i = 0, n = _heap.Count;
            for (;;)
            {
                int l = 2 * i + 1, r = l + 1, m = i;
                if (l < n && _heap[l] < _heap[m]) m = l;
                if (r < n && _heap[r] < _heap[m]) m = r;
                if (m == i) break;
                (_heap[m], _heap[i]) = (_heap[i], _heap[m]);
                i = m;
            }
            return top;
        }
    }
}
