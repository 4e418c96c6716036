using System.Collections.Generic;
using UnityEngine;

// GPU-instanced creatures: is each covered creature drawn exactly once?
//
// A covered creature renderer should be switched off in Unity and drawn from
// exactly one GPU buffer slot instead. Every few seconds, while the verify option
// is on, the counted slots are compared with the renderer's own state: anything
// other than "one slot, Unity off" is logged (rate-limited per window), and a
// summary with the refused materials goes to the debug log.
namespace BelriNia.EasyBake.Indirect
{
    internal static class EbmCreatureVerify
    {
        /// <summary>
        /// A destroyed Renderer compares equal to null through Unity's operator but stays a key
        /// until Tick removes it.
        /// </summary>
        private static readonly Dictionary<Renderer, int> s_slots = new Dictionary<Renderer, int>();

        private static float s_nextCheck;
        private static float s_windowStart;
        private static int s_linesThisWindow;

        private const float CheckEvery = 5f;
        private const float Window = 30f;
        private const int MaxLines = 10;

        private static bool On
        {
            get { return BelriNiaPlugin.IndirectCreatureVariantVerify != null && BelriNiaPlugin.IndirectCreatureVariantVerify.Value; }
        }

        private static bool IsCreature(Renderer r)
        {
            Material m = r != null ? r.sharedMaterial : null;
            return m != null && m.shader != null && m.shader.name == "Custom/Creature";
        }

        // Counts one GPU slot for a covered creature renderer; a count above one
        // is a renderer held twice.
        internal static void NoteCovered(Renderer r)
        {
            // Slots are counted only while the option is on and the shader is "Custom/Creature".
            // Slots taken while the option is off are never counted.
            if (!On || !IsCreature(r)) return;
            int c;
            s_slots.TryGetValue(r, out c);
            s_slots[r] = c + 1;
        }

        // Drops one counted slot of a renderer.
        internal static void NoteReleased(Renderer r)
        {
            int c;
            // A release is not gated on the option. A release with no entry is ignored, so a count
            // never goes below one; an entry is removed instead.
            if (r == null || !s_slots.TryGetValue(r, out c)) return;
            if (c <= 1) s_slots.Remove(r); else s_slots[r] = c - 1;
        }

        internal static void Tick()
        {
            if (!On)
            {
                // Turning the option off forgets every count. After it is turned back on, slots
                // already held are unknown and start from zero.
                if (s_slots.Count > 0) s_slots.Clear();
                return;
            }
            float now = Time.unscaledTime;
            if (now < s_nextCheck) return;
            s_nextCheck = now + CheckEvery;
            // At one check every 5 s, a 30 s window covers about six checks, which share at most
            // 10 warning lines.
            if (now - s_windowStart >= Window) { s_windowStart = now; s_linesThisWindow = 0; }

            int applied = 0, wrong = 0;
            List<Renderer> dead = null;
            foreach (KeyValuePair<Renderer, int> kv in s_slots)
            {
                Renderer r = kv.Key;
                // Dead keys are removed after the loop because the dictionary cannot change while
                // it is being enumerated.
                if (r == null) { if (dead == null) dead = new List<Renderer>(); dead.Add(r); continue; }
                bool unityOn = r.enabled && r.gameObject.activeInHierarchy && !r.forceRenderingOff;
                // For example, 1 slot with Unity on gives 2, and 2 slots with Unity off also gives
                // 2. Both are wrong.
                int drawn = kv.Value + (unityOn ? 1 : 0); // 1 = only the buffer draws it (the state we want)
                if (drawn == 1 && !unityOn) { applied++; continue; }
                wrong++;
                if (s_linesThisWindow < MaxLines)
                {
                    s_linesThisWindow++;
                    EasyBakeLog.Warn("[CreatureVerify] '" + r.name + "' drawn " + drawn + " time(s) (GPU slots " + kv.Value +
                        (unityOn ? ", Unity renderer ON" : ", Unity renderer off") + "); expected exactly 1 GPU slot and Unity off");
                }
            }
            if (dead != null) foreach (Renderer d in dead) s_slots.Remove(d);

            List<string> refusals = new List<string>();
            foreach (KeyValuePair<string, int> kv in EbmIndirectAssets.CreatureRefusals)
                refusals.Add(kv.Key + " x" + kv.Value);
            // The summary is written on every check and is not rate-limited.
            EasyBakeLog.Debug("[CreatureVerify] covered " + s_slots.Count + " (ok " + applied + ", wrong count " + wrong +
                "); refused materials: " + (refusals.Count > 0 ? string.Join(", ", refusals.ToArray()) : "none"));
        }
    }
}
