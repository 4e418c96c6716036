using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelriNia.EasyBake
{
    // EBM trace: bracket markers for a runtime trace overlay. Forwarded ONLY when a plugin has
    // registered an action; in every other setup this is a null-test -- no allocation, no
    // dependency. A throwing forward is swallowed.
    internal static class EbmTrace
    {
        private static System.Action<string, int, string> s_step;

        // A short window of unscaled time after the last destroy counts as "hot".
        private static float s_hotUntil;
        /// <summary>
        /// Hot stays true for 3 s of unscaled time after the latest destroy; a destroy at 10.0 s
        /// keeps it hot until 13.0 s.
        /// </summary>
        internal static void NoteDestroyActivity() { s_hotUntil = Time.unscaledTime + 3f; }
        internal static bool Hot { get { return Time.unscaledTime < s_hotUntil; } }

        // A heartbeat every 0.5 s of unscaled time, so step traces stay regular through hitches.
        private static float s_nextBeat;
        internal static void Heartbeat()
        {
            float now = Time.unscaledTime;
            if (now < s_nextBeat)
                return;
            // Scheduling from now rather than from the last beat means a long hitch yields one
            // beat, not a burst of catch-up beats.
            s_nextBeat = now + 0.5f;
            Step("heartbeat", Time.frameCount);
        }

        // Per-frame dual-slot activity counters. Every count is attributed to the frame it
        // happens in; one roll at the head of each frame starts a zeroed slot. HitchFrameTick
        // logs the PREVIOUS frame when its length marks a hitch and it had any activity.
        internal const int HfStandIn = 0, HfColliders = 1, HfParent = 2, HfParentMeshes = 3,
                           HfParentVerts = 4, HfCacheBuild = 5, HfCacheVerts = 6, HfCds = 7,
                           HfHidden = 8;
        private const int HfSlots = 9;
        /// <summary>
        /// Both arrays hold HfSlots entries, so a slot passed to Hf must be one of the Hf
        /// constants, 0 to 8.
        /// </summary>
        private static readonly long[] s_hfCur = new long[9];
        private static readonly long[] s_hfPrev = new long[9];
        private static int s_hfFrame = -1, s_hfPrevFrame = -1;

        private static void HfRoll()
        {
            int f = Time.frameCount;
            if (f == s_hfFrame)
                return;
            // If a frame passed with no Hf call, the current counts are not from the frame just
            // before, so the previous slot is zeroed and marked invalid.
            bool consecutive = f == s_hfFrame + 1;
            for (int i = 0; i < HfSlots; i++)
            {
                s_hfPrev[i] = consecutive ? s_hfCur[i] : 0;
                s_hfCur[i] = 0;
            }
            s_hfPrevFrame = consecutive ? s_hfFrame : -1;
            s_hfFrame = f;
        }

        internal static void Hf(int slot, long n = 1)
        {
            HfRoll();
            s_hfCur[slot] += n;
        }

        internal static void HitchFrameTick()
        {
            HfRoll();
            if (s_hfPrevFrame < 0 || s_hfPrevFrame != s_hfFrame - 1)
                return;
            // Read in the current frame, unscaledDeltaTime is the previous frame's length; 0.05 s
            // means frames of 50 ms or more count as hitches.
            float len = Time.unscaledDeltaTime;
            if (len < 0.05f)
                return;
            bool any = false;
            for (int i = 0; i < HfSlots; i++)
                if (s_hfPrev[i] != 0)
                {
                    any = true;
                    break;
                }
            // The debug check comes last so the three strings are built only when a hitch will be
            // logged.
            if (!any || !EasyBakeLog.DebugOn())
                return;
            long[] p = s_hfPrev;
            EasyBakeLog.Debug(string.Format("[Hitch-EBM] frame {0} ({1:0} ms): stand-in destroys {2} (colliders detached {3}), ",
                s_hfPrevFrame, len * 1000f, p[HfStandIn], p[HfColliders]) +
                string.Format("parent destroys {0} (batch meshes {1}, verts {2}), cache mesh builds {3} (verts {4}), ",
                p[HfParent], p[HfParentMeshes], p[HfParentVerts], p[HfCacheBuild], p[HfCacheVerts]) +
                string.Format("cds destroys {0}, hidden releases {1} (Object.Destroy runs at the end of that frame; new meshes upload at render)",
                p[HfCds], p[HfHidden]));
        }

        internal static System.Action<string, int, string> Registered;

        internal static void Step(string step, int id = 0, string detail = null)
        {
            // Registered is read on every Step, so a later registration, or a release with null
            // (EbmApi.RegisterTrace), takes effect at once.
            s_step = Registered;
            if (s_step == null)
                return;
            // A throwing handler must not break the bake step that traced it.
            try { s_step("EBM " + step, id, detail); } catch { }
        }
    }
}
