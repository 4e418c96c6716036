/*
 * Logs a periodic census of the scene's enabled lights. When LightTinyCut is on, it also hides
 * lights that look tiny from the main camera for one render. Tick drives both: it hooks the camera
 * callbacks and, at most once every 30 seconds, builds the census line, which ends with the cut
 * counters that CutLine then resets. PreCull and PostRender work as a pair over shared lists:
 * PreCull switches lights or shadows off and records each light's previous shadow mode, and
 * PostRender restores them and empties the lists before the next frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake;

/// <summary>Periodic tiny-light measurement (LightCensus flag, debug logging only) and the opt-in tiny-light cut.</summary>
internal static class EbmLightCensus
{
    /// <summary>
    /// Reused buffer for the six view-frustum planes that Line fills on each census, so no array is
    /// allocated per run.
    /// </summary>
    private static readonly Plane[] s_planes = new Plane[6];
    private static float s_next;

    private static bool On => BelriNiaPlugin.LightCensus != null && BelriNiaPlugin.LightCensus.Value;

    internal static void Tick()
    {
        // Tries the hook on every call until it succeeds, so turning LightTinyCut on at runtime
        // takes effect on the next tick; on a dedicated server HookCut refuses, so this retries
        // each tick.
        if (!s_hooked && CutOn) HookCut();
        float t = Time.unscaledTime;
        if (t < s_next) return;
        // The next slot is set before the On and debug checks, so with the census off Tick still
        // only reschedules every 30 s and never walks the lights.
        s_next = t + 30f;
        if (!On || !EasyBakeLog.DebugOn() || Player.m_localPlayer == null) return;
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        // A census failure is logged and swallowed so Tick never throws to its caller.
        try { EasyBakeLog.Debug(Line(cam)); } catch (Exception ex) { EasyBakeLog.Debug("[LightCensus] failed: " + ex.Message); }
    }

    // --- tiny-light cut (opt-in): a light whose on-screen size is below
    // LightTinyShadowScreen drops its shadow for that frame, one below LightTinyOffScreen
    // is off for that frame. Rendering-only, restored right after the camera's render. ---
    private static readonly List<Light> s_cand = new(128);
    private static readonly List<Light> s_offShadow = new(32);
    /// <summary>
    /// Holds the original shadow mode of each entry in s_offShadow at the same index; PostRender
    /// relies on the two lists staying parallel.
    /// </summary>
    private static readonly List<LightShadows> s_offShadowWas = new(32);
    private static readonly List<Light> s_offLight = new(32);
    private static float s_nextCand;
    private static bool s_hooked;
    /// <summary>
    /// Cut counters summed over frames since the last CutLine; c_candidates is the size of the
    /// latest candidate list, not a sum.
    /// </summary>
    private static int c_frames, c_shadowsCut, c_lightsCut, c_candidates;

    private static bool CutOn => BelriNiaPlugin.LightTinyCut != null && BelriNiaPlugin.LightTinyCut.Value;

    internal static void HookCut()
    {
        // s_hooked is set before subscribing, so the handlers are added once and never removed;
        // PreCull checks CutOn itself, so turning the option off stops new cuts while the hooks
        // stay.
        if (s_hooked) return;
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        s_hooked = true;
        Camera.onPreCull += PreCull;
        Camera.onPostRender += PostRender;
    }

    private static void PreCull(Camera cam)
    {
        // Only the main camera is cut; any other camera renders every light unchanged.
        if (!CutOn || cam == null || cam != Utils.GetMainCamera()) return;
        float now = Time.unscaledTime;
        // The scene scan is costly, so candidates are refreshed at most once a second; a light
        // spawned in between waits up to a second, and one destroyed in between reads as null and
        // is skipped.
        if (now >= s_nextCand)
        {
            s_nextCand = now + 1f;
            s_cand.Clear();
            Light[] ls = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < ls.Length; i++)
            {
                Light l = ls[i];
                if (l == null || l.type != LightType.Point && l.type != LightType.Spot) continue;
                if (l.GetComponent<LightLod>() != null) continue;
                s_cand.Add(l);
            }
            c_candidates = s_cand.Count;
        }
        if (s_cand.Count == 0) return;

        float shadowPx = BelriNiaPlugin.LightTinyShadowScreen != null
            ? BelriNiaPlugin.LightTinyShadowScreen.Value : 0.030f;
        float offPx = BelriNiaPlugin.LightTinyOffScreen != null
            ? BelriNiaPlugin.LightTinyOffScreen.Value : 0.010f;
        Vector3 pos = cam.transform.position;
        float vfov = Mathf.Max(1f, cam.fieldOfView);
        c_frames++;
        for (int i = 0; i < s_cand.Count; i++)
        {
            Light l = s_cand[i];
            if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
            float d = Vector3.Distance(pos, l.transform.position);
            // A light whose range reaches the camera is never cut, however small it looks; this
            // also keeps range/d below 1 for the angle below.
            if (d <= l.range) continue;
            // The range stands in for the light's radius; for example range 5 m at 500 m gives
            // 2·atan(0.01) ≈ 1.146°, which over a 60° field of view is about 0.019, under the
            // 0.030 shadow default but over the 0.010 off default, so only its shadow goes.
            float angPx = 2f * Mathf.Atan(l.range / d) * Mathf.Rad2Deg / vfov;  // apparent diameter as a screen fraction
            // The off test comes first, so a light switched off is never also put on the shadow
            // list.
            if (angPx < offPx)
            {
                l.enabled = false;
                s_offLight.Add(l);
                c_lightsCut++;
            }
            else if (angPx < shadowPx && l.shadows != LightShadows.None)
            {
                // Lights that already have no shadows are not listed, so PostRender only touches
                // what was changed here.
                s_offShadowWas.Add(l.shadows);
                l.shadows = LightShadows.None;
                s_offShadow.Add(l);
                c_shadowsCut++;
            }
        }
    }

    private static void PostRender(Camera cam)
    {
        // This runs even if the cut was turned off since PreCull, so lights switched off this
        // frame are still restored.
        if (cam == null || (s_offLight.Count == 0 && s_offShadow.Count == 0) || cam != Utils.GetMainCamera()) return;
        for (int i = 0; i < s_offLight.Count; i++)
        {
            Light l = s_offLight[i];
            // Each state is restored only if it is still the one PreCull set, so a light
            // re-enabled or given another shadow mode elsewhere during the render keeps that
            // change.
            if (l != null && !l.enabled) l.enabled = true;
        }
        for (int i = 0; i < s_offShadow.Count; i++)
        {
            Light l = s_offShadow[i];
            if (l != null && l.shadows == LightShadows.None) l.shadows = s_offShadowWas[i];
        }
        // Clearing all three lists together keeps s_offShadow and s_offShadowWas aligned for the
        // next frame.
        s_offLight.Clear();
        s_offShadow.Clear();
        s_offShadowWas.Clear();
    }

    private static string CutLine()
    {
        if (c_frames == 0) return CutOn ? "; tiny-light cut: no frames yet" : "; tiny-light cut off";
        string s = string.Format("; tiny-light cut (LightTinyCut) over {0} frame(s): {1} candidate(s) (point/spot, not LightLod), " +
                                 "per frame {2:0.0} shadow(s) skipped, {3:0.0} light(s) skipped",
                                 c_frames, c_candidates, (float)c_shadowsCut / c_frames, (float)c_lightsCut / c_frames);
        // Averages divide the totals by c_frames; for example 600 shadows and 150 lights over 300
        // frames print 2.0 and 0.5. The totals then reset, so the next line covers only later
        // frames.
        c_shadowsCut = c_lightsCut = c_frames = 0;
        return s;
    }

    private static string Line(Camera cam)
    {
        var sw = Stopwatch.StartNew();
        GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
        Vector3 pos = cam.transform.position;

        int nAll = 0, nDir = 0, nDirShadow = 0, nPt = 0, nPtInView = 0, nPtShadow = 0, nPtShadowInView = 0, nPtTiny = 0,
            nPtLod = 0, nPtFp = 0, nSpot = 0, nSpotInView = 0, nSpotShadow = 0, nSpotTiny = 0;
        var byRoot = new Dictionary<string, int>();

        Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < lights.Length; i++)
        {
            Light l = lights[i];
            // Disabled lights and lights with zero or negative intensity are left out of every
            // count.
            if (l == null || !l.isActiveAndEnabled || l.intensity <= 0f) continue;
            nAll++;
            bool sh = l.shadows != LightShadows.None;
            // Directional lights get no range, view or tiny test.
            if (l.type == LightType.Directional) { nDir++; if (sh) nDirShadow++; continue; }

            Vector3 lp = l.transform.position;
            float dist = Vector3.Distance(pos, lp);
            // A light counts as in view when the camera is inside its range, or when the cube of
            // side 2·range around it touches the view frustum.
            bool inView = dist <= l.range || GeometryUtility.TestPlanesAABB(s_planes, new Bounds(lp, Vector3.one * (2f * l.range)));
            // A light reaching the camera gets angle 1, a full screen height, so it never counts
            // as tiny.
            float angle = dist <= l.range ? 1f : 2f * Mathf.Atan(l.range / dist) * Mathf.Rad2Deg / Mathf.Max(1f, cam.fieldOfView);
            // The census uses a fixed 0.020 threshold, independent of the cut settings.
            bool tiny = inView && angle < 0.020f;

            if (l.type == LightType.Point)
            {
                nPt++;
                if (inView) nPtInView++;
                if (sh) { nPtShadow++; if (inView) nPtShadowInView++; }
                if (tiny) nPtTiny++;
                if (l.GetComponent<LightLod>() != null) nPtLod++;
                if (l.renderMode == LightRenderMode.ForcePixel) nPtFp++;
            }
            else if (l.type == LightType.Spot)
            {
                nSpot++;
                if (inView) nSpotInView++;
                if (sh) nSpotShadow++;
                if (tiny) nSpotTiny++;
            }

            if (inView)
            {
                Transform root = l.transform.root;
                // Lights are grouped by their root object's name with "(Clone)" removed, so
                // instances of one prefab share a key.
                string key = (root != null ? root.name : l.name).Replace("(Clone)", "");
                byRoot.TryGetValue(key, out int c);
                byRoot[key] = c + 1;
            }
        }

        var sb = new StringBuilder(512);
        // The walk time is read while this first part is formatted, so it covers the frustum
        // planes and the light loop.
        sb.Append(string.Format("[LightCensus] {0} enabled light(s), walk {1:0.0} ms: directional {2} ({3} shadowed, cascades {4}, shadow distance {5:0} m)",
                                nAll, sw.Elapsed.TotalMilliseconds, nDir, nDirShadow, QualitySettings.shadowCascades, QualitySettings.shadowDistance));
        sb.Append(string.Format(" | point {0}: reaching the view {1}, shadowed {2} ({3} in view), tiny on screen (< 2 % height) {4}, LightLod-managed {5}, ForcePixel {6}",
                                nPt, nPtInView, nPtShadow, nPtShadowInView, nPtTiny, nPtLod, nPtFp));
        sb.Append(string.Format(" | spot {0}: in view {1}, shadowed {2}, tiny {3}; pixel light count {4}",
                                nSpot, nSpotInView, nSpotShadow, nSpotTiny, QualitySettings.pixelLightCount));
        var top = new List<KeyValuePair<string, int>>(byRoot);
        // Sorted by count, highest first, and only the first eight are printed; the order among
        // equal counts is not defined.
        top.Sort((a, b) => b.Value.CompareTo(a.Value));
        sb.Append(" | top roots of lights in view:");
        for (int i = 0; i < top.Count && i < 8; i++) sb.Append(string.Format(" {0} {1}", top[i].Key, top[i].Value));
        // CutLine resets the cut counters, so each census reports only the cut activity since the
        // previous one.
        sb.Append(CutLine());
        return sb.ToString();
    }
}
