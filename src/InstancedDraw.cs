using System;
using System.Collections.Generic;
using System.Diagnostics;
using BelriNia.EasyBake;
using UnityEngine;

namespace BelriNia
{
    // The instanced draw's bookkeeping: which groups may drop their shadow, what each frame drew (with
    // debug logging on: triangles, calls, culling, LOD), the zone tracker's phase timings, and the
    // redraw of baked groups for cameras other than the main one.
    internal static class InstancedDraw
    {
        private static readonly string[] s_phases = { "zone walk", "bake", "stand-ins", "draw", "zone tracking" };
        private static readonly long[] s_phaseTicks = new long[5];
        private static readonly long[] s_sub = new long[8];
        private static readonly List<(ZoneInstanceGroup g, bool far)> s_roofs = new List<(ZoneInstanceGroup, bool)>();
        private static int s_roofFrame = -1;
        private static bool s_hooked;
        private static long w_tris, w_farTris, w_shadowTris, w_proxyTris, w_drawTicks, w_groupTicks;
        private static int w_calls, w_groups, w_otherCam, w_cullIn, w_cullOut, w_cullRebuilds, w_lodCulled, w_lodDrawn, w_roofs;
        private static float s_nextSay;

        /// <summary>Timings split per draw: on while debug logging is.</summary>
        internal static bool Split => EasyBakeLog.DebugOn();

        /// <summary>Set while a camera hides baked roofs (a live map looking down into buildings); roof groups
        /// then leave the main draw and are drawn for the other cameras only.</summary>
        internal static bool RoofHidingActive { get; set; }

        internal static bool NoShadowFor(Bounds whole, Mesh mesh)
        {
            if (BelriNiaPlugin.FarSmallNoShadows == null || !BelriNiaPlugin.FarSmallNoShadows.Value) return false;
            float small = BelriNiaPlugin.NoShadowSmallerThanMeters.Value;
            if (small > 0f && mesh != null && mesh.bounds.size.magnitude < small) return true;
            Camera cam = Camera.main;
            if (cam == null) return false;
            float beyond = BelriNiaPlugin.NoShadowBeyondMeters.Value;
            return whole.SqrDistance(cam.transform.position) > beyond * beyond;
        }

        internal static void NoteTris(long tris, bool far, bool casts)
        {
            w_tris += tris;
            if (far) w_farTris += tris;
            if (casts) w_shadowTris += tris;
        }

        internal static void NoteShadowProxyTris(long tris) { w_proxyTris += tris; }
        internal static void NoteCull(int total, int visible) { w_cullIn += visible; w_cullOut += total - visible; }
        internal static void NoteCullRebuild() { w_cullRebuilds++; }
        internal static void NoteLod(int lod, int n) { if (lod < 0) w_lodCulled += n; else w_lodDrawn += n; }

        internal static void NoteGroupDraw(long ticks, long drawTicks, int calls, int clearCalls, int instances, bool otherCamera)
        {
            w_groups++;
            w_calls += calls;
            w_groupTicks += ticks;
            w_drawTicks += drawTicks;
            if (otherCamera) w_otherCam++;
        }

        /// <summary>A roof group left the main draw this frame; the other cameras draw it.</summary>
        internal static void NoteRoof(ZoneInstanceGroup group, bool farTier)
        {
            if (s_roofFrame != Time.frameCount) { s_roofFrame = Time.frameCount; s_roofs.Clear(); }
            s_roofs.Add((group, farTier));
            w_roofs++;
        }

        internal static void NoteZoneTracking(long ticks) { s_phaseTicks[4] += ticks; }
        internal static void NotePhase(int phase, long ticks) { s_phaseTicks[phase] += ticks; }

        internal static int PhaseCount => s_phases.Length;
        internal static string PhaseName(int i) => s_phases[i];
        /// <summary>The phase's total since start, in ms (raw: callers take differences).</summary>
        internal static double PhaseMsRaw(int i) => s_phaseTicks[i] * 1000.0 / Stopwatch.Frequency;

        internal static long SubT() => Split ? Stopwatch.GetTimestamp() : 0L;
        internal static void SubAcc(int i, long t0) { if (t0 != 0 && i >= 0 && i < s_sub.Length) s_sub[i] += Stopwatch.GetTimestamp() - t0; }

        /// <summary>Once: other game and reflection cameras draw the baked groups too (InstancedOtherCameraRedraw),
        /// or at least the roof groups the main draw handed off.</summary>
        internal static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            Camera.onPreCull += OtherCamera;
        }

        private static void OtherCamera(Camera cam)
        {
            if (cam == null || cam == Camera.main || !BelriNiaPlugin.BatchingActive()) return;
            if (BelriNiaPlugin.InstancedOtherCameraRedraw != null && BelriNiaPlugin.InstancedOtherCameraRedraw.Value)
            {
                ZoneTracker.ForEachBakedZone((coord, bake, stale) =>
                {
                    foreach (ZoneInstanceGroup g in bake.InstanceGroups) g.Draw(bake.ShowingFarTier, cam);
                });
                return;
            }
            if (s_roofFrame != Time.frameCount) return;
            foreach (var r in s_roofs) r.g.Draw(r.far, cam);
        }

        /// <summary>Every 30 s at debug level: what the instanced path drew.</summary>
        internal static void Say()
        {
            float now = Time.unscaledTime;
            if (now < s_nextSay) return;
            s_nextSay = now + 30f;
            if (Split && w_groups > 0)
                EasyBakeLog.Debug($"[Instanced] last 30 s: {w_groups} group draw(s), {w_calls} call(s), {w_tris:N0} tris ({w_farTris:N0} far, {w_shadowTris:N0} casting, {w_proxyTris:N0} shadow proxy), "
                    + $"draw {w_drawTicks * 1000.0 / Stopwatch.Frequency:0.0} of {w_groupTicks * 1000.0 / Stopwatch.Frequency:0.0} ms; culled {w_cullOut:N0} kept {w_cullIn:N0} ({w_cullRebuilds} rebuild(s)); "
                    + $"LOD drawn {w_lodDrawn:N0} culled {w_lodCulled:N0}; roof hand-offs {w_roofs}; other-camera draws {w_otherCam}");
            w_tris = w_farTris = w_shadowTris = w_proxyTris = w_drawTicks = w_groupTicks = 0;
            w_calls = w_groups = w_otherCam = w_cullIn = w_cullOut = w_cullRebuilds = w_lodCulled = w_lodDrawn = w_roofs = 0;
            Array.Clear(s_sub, 0, s_sub.Length);
        }
    }
}
