using System.Collections.Generic;
using UnityEngine;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// On a real piece the bake draws: its own renderers are switched off while the bake shows it, and
    /// switched back on (Restored) when the piece is handed back or the bake goes.
    /// </summary>
    internal sealed class EasyBakeSuppressedVisuals : MonoBehaviour
    {
        private readonly List<Renderer> _off = new List<Renderer>();

        /// <summary>The renderers are on again; the component leaves at the end of the frame.</summary>
        public bool Restored;

        internal static void Suppress(GameObject piece)
        {
            if (piece == null) return;
            // A covered piece comes off the indirect batches first, so its renderers are on to switch off.
            Indirect.Coverage.CoveredObject.ReleaseFor(piece);
            EasyBakeSuppressedVisuals s = piece.GetComponent<EasyBakeSuppressedVisuals>();
            if (s == null) s = piece.AddComponent<EasyBakeSuppressedVisuals>();
            else if (!s.Restored) return;
            s.Restored = false;
            s._off.Clear();
            foreach (MeshRenderer r in piece.GetComponentsInChildren<MeshRenderer>())
                if (r != null && r.enabled) { r.enabled = false; s._off.Add(r); }
        }

        internal static void Restore(GameObject piece)
        {
            EasyBakeSuppressedVisuals s = piece != null ? piece.GetComponent<EasyBakeSuppressedVisuals>() : null;
            if (s == null || s.Restored) return;
            foreach (Renderer r in s._off) if (r != null) r.enabled = true;
            s._off.Clear();
            s.Restored = true;
            Destroy(s);
            Indirect.Coverage.CoveredObject.BakeEnded(piece);
        }
    }
}
