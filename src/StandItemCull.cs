/*
 * Hides items hung on item stands, or turns off their shadows, by their distance from the main
 * camera. Stands enter a shared work list from an Awake postfix. Tick walks that list in slices,
 * re-reading each stand's hung item and flipping its renderers with a 2 m hysteresis. Each entry
 * remembers what it changed, so Restore can put exactly that back when the camera comes closer,
 * when the item changes, or when a toggle goes off. Report lists the hung items' materials on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using BelriNia.EasyBake.Indirect;

namespace BelriNia.EasyBake
{
    /// <summary>
    /// Items hung on item stands draw and cast shadow at any distance the stand is
    /// loaded at. With StandItemCull on, hung items past StandItemDrawM are not
    /// drawn; with StandItemShadowCut on, hung items past StandItemShadowM cast no
    /// shadow. Stands are registered when they wake, each loaded stand is checked
    /// at most once every 8 frames, and the hide is a plain flip on the item's
    /// renderers, so turning either toggle off puts the stock look back at once.
    /// </summary>
    internal static class StandItemCull
    {
        internal static ConfigEntry<bool> CullOn;
        internal static ConfigEntry<bool> ShadowOn;
        internal static ConfigEntry<float> DrawM;
        internal static ConfigEntry<float> ShadowM;

        /// <summary>
        /// Reads the stand's private m_visualItem field, which holds the hung item or null when the
        /// stand is empty.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemStand, GameObject> s_visual =
            AccessTools.FieldRefAccess<ItemStand, GameObject>("m_visualItem");

        // A stand must be this much farther than the cutoff before it is hidden again.
        private const float HysteresisM = 2f;
        private const int Slices = 8; // every loaded stand is checked at most once per 8 frames

        /// <summary>
        /// Per-stand state. Renderers and Shadows are parallel lists, so index k of Shadows is the
        /// mode captured for Renderers[k]. Hidden and NoShadow mean EBM, not something else, has
        /// changed those renderers.
        /// </summary>
        private sealed class Entry
        {
            public ItemStand Stand;
            public GameObject Item;
            public bool Hidden;
            public bool NoShadow;
            /// <summary>
            /// A slot is set to null when another component has already disabled that renderer, so
            /// that EBM never turns it back on.
            /// </summary>
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<ShadowCastingMode> Shadows = new List<ShadowCastingMode>();
        }

        private static readonly List<Entry> s_entries = new List<Entry>();
        private static readonly List<Renderer> s_scratch = new List<Renderer>(16);
        /// <summary>
        /// Index in s_entries where the next frame's slice starts. It wraps to 0 after the last
        /// entry.
        /// </summary>
        private static int s_cursor;
        private static int c_hid, c_shown; // counted for the report line every 30 s
        /// <summary>
        /// Starts at -1 so that the first Tick logs the state of both toggles once, whatever they
        /// are.
        /// </summary>
        private static int s_saidCull = -1, s_saidShadow = -1;
        private static float s_nextReport;

        internal static void Bind(ConfigFile config)
        {
            CullOn = EbmConfigMove.Bind(config, "22 - Performance - Grass, Stands And Signs",
                "StandItemCull", false,
                "Items hung on item stands farther away than StandItemDrawM are not drawn; "
                + "they appear as you come closer. The stand itself always shows. Off = as before.");
            DrawM = EbmConfigMove.Bind(config, "22 - Performance - Grass, Stands And Signs",
                "StandItemDrawM", 25f,
                new ConfigDescription("Hung items closer than this many metres are always drawn.",
                    new AcceptableValueRange<float>(5f, 200f)));
            ShadowOn = EbmConfigMove.Bind(config, "22 - Performance - Grass, Stands And Signs",
                "StandItemShadowCut", false,
                "Items hung on item stands farther away than StandItemShadowM cast no shadow. Off = as before.");
            ShadowM = EbmConfigMove.Bind(config, "22 - Performance - Grass, Stands And Signs",
                "StandItemShadowM", 12f,
                new ConfigDescription("Hung items closer than this many metres keep their shadow.",
                    new AcceptableValueRange<float>(2f, 200f)));
            // Only switching off is handled here, by restoring at once. Switching on is left to
            // Tick, which hides items slice by slice.
            CullOn.SettingChanged += (_, __) => { if (!CullOn.Value) RestoreAll(cull: true, shadow: false); };
            ShadowOn.SettingChanged += (_, __) => { if (!ShadowOn.Value) RestoreAll(cull: false, shadow: true); };
        }

        /// <summary>Every stand that wakes is registered here (none without a
        /// graphics device).</summary>
        [HarmonyPatch(typeof(ItemStand), "Awake")]
        private static class StandAwake
        {
            private static void Postfix(ItemStand __instance)
            {
                try
                {
                    // A Null graphics device draws nothing, so stands are not tracked then.
                    if (__instance != null && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                        s_entries.Add(new Entry { Stand = __instance });
                }
                catch (Exception e) { EasyBakeLog.Debug("[StandItems] register skipped: " + e.Message); }
            }
        }

        /// <summary>Where the item is, as the work list sees it right now: its
        /// renderers, with whatever visibility EBM left them with put back first.</summary>
        private static void Relist(Entry e, GameObject item)
        {
            // Restore runs before the lists are cleared, because it needs the old renderers to
            // re-enable them and give back their shadow modes.
            Restore(e, cull: true, shadow: true);
            e.Renderers.Clear();
            e.Shadows.Clear();
            e.Item = item;
            if (item == null) return;
            s_scratch.Clear();
            // The true argument includes inactive children, so renderers that become active later
            // are still tracked.
            item.GetComponentsInChildren(true, s_scratch);
            foreach (var r in s_scratch)
            {
                // Only mesh and skinned renderers; particle renderers are left alone.
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                {
                    e.Renderers.Add(r);
                    e.Shadows.Add(r.shadowCastingMode);
                }
            }
        }

        /// <summary>Puts back what this entry changed.</summary>
        private static void Restore(Entry e, bool cull, bool shadow)
        {
            for (int i = 0; i < e.Renderers.Count; i++)
            {
                var r = e.Renderers[i];
                if (r == null) continue;
                // Renderers are only re-enabled when this entry hid them. Shadows use the mode
                // stored at the same index.
                if (cull && e.Hidden) r.enabled = true;
                if (shadow && e.NoShadow) r.shadowCastingMode = e.Shadows[i];
            }
            if (cull) e.Hidden = false;
            if (shadow) e.NoShadow = false;
        }

        private static void RestoreAll(bool cull, bool shadow)
        {
            foreach (var e in s_entries) Restore(e, cull, shadow);
        }

        /// <summary>Every hung item's materials, counted by renderer kind and by
        /// whether they are in view, with whether EBM has a variant for each.</summary>
        internal static string Report()
        {
            var found = new Dictionary<string, int[]>();
            var cam = Utils.GetMainCamera();
            // With no camera, planes stays null and every material counts as out of view.
            var planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;
            int stands = 0, items = 0;
            foreach (var e in s_entries)
            {
                if (e.Stand == null) continue;
                stands++;
                var item = s_visual(e.Stand);
                if (item == null) continue;
                items++;
                s_scratch.Clear();
                item.GetComponentsInChildren(true, s_scratch);
                foreach (var r in s_scratch)
                {
                    if (r == null) continue;
                    // Indices 0 to 2 match the first three slots of the count array below, and
                    // slot 3 counts in-view renderers. Unlike Relist, particle renderers are
                    // counted here.
                    int kind = r is SkinnedMeshRenderer ? 1 : r is ParticleSystemRenderer ? 2 : 0;
                    bool inView = planes != null && GeometryUtility.TestPlanesAABB(planes, r.bounds);
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        string shader = m.shader != null ? m.shader.name : "?";
                        bool ebm = EbmIndirectAssets.VariantFor(m) != null;
                        // Materials are grouped by shader, render queue, keyword set and whether
                        // EBM has a variant, so each row is one distinct combination.
                        string key = shader + " | queue " + m.renderQueue + " | keywords ["
                            + string.Join(" ", m.shaderKeywords) + "] | EBM variant "
                            + (ebm ? "YES" : "no");
                        if (!found.TryGetValue(key, out var c)) found[key] = c = new int[4]; // mesh, skinned, particle, in view
                        c[kind]++;
                        if (inView) c[3]++;
                    }
                }
            }
            var rows = new List<KeyValuePair<string, int[]>>(found);
            // Rows are sorted by total renderer count, from largest to smallest. In-view counts
            // are not part of the sort.
            rows.Sort((a, b) => (b.Value[0] + b.Value[1] + b.Value[2])
                .CompareTo(a.Value[0] + a.Value[1] + a.Value[2]));
            var sb = new StringBuilder();
            sb.Append($"[StandItems] {stands} stand(s) known, {items} with an item; "
                + $"materials on the hung items:\n");
            foreach (var kv in rows)
                sb.Append($"[StandItems] mesh {kv.Value[0]}, skinned {kv.Value[1]}, "
                    + $"particle {kv.Value[2]} ({kv.Value[3]} in view): {kv.Key}\n");
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>Per frame. Nothing happens unless one of the two toggles is on.</summary>
        internal static void Tick()
        {
            bool cull = CullOn != null && CullOn.Value;
            bool shadow = ShadowOn != null && ShadowOn.Value;
            if ((cull ? 1 : 0) != s_saidCull)
            {
                s_saidCull = cull ? 1 : 0;
                EasyBakeLog.Info("[StandItems] StandItemCull " + (cull
                    ? "on: hung items past " + (DrawM != null ? DrawM.Value : 0f).ToString("0") + " m are not drawn"
                    : "off"));
            }
            if ((shadow ? 1 : 0) != s_saidShadow)
            {
                s_saidShadow = shadow ? 1 : 0;
                EasyBakeLog.Info("[StandItems] StandItemShadowCut " + (shadow
                    ? "on: hung items past " + (ShadowM != null ? ShadowM.Value : 0f).ToString("0") + " m cast no shadow"
                    : "off"));
            }
            if (s_entries.Count == 0) return;
            if (!cull && !shadow) return;
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            var cp = cam.transform.position;
            // Squared radii are compared against sqrMagnitude, so no square root is needed. With
            // DrawM 25, a hidden item shows again inside 25 m (625) and a visible one hides beyond
            // 27 m (729). Between the two, it keeps its current state.
            float drawR = DrawM.Value, drawOutR = drawR + HysteresisM;
            float shadowR = ShadowM.Value, shadowOutR = shadowR + HysteresisM;
            float d2 = drawR * drawR, d2out = drawOutR * drawOutR;
            float s2 = shadowR * shadowR, s2out = shadowOutR * shadowOutR;

            int n = s_entries.Count;
            // This is the ceiling of n/8. For example, 20 stands give a budget of 3, so a full
            // pass over the list takes 7 frames.
            int budget = (n + Slices - 1) / Slices;
            if (s_cursor >= n) s_cursor = 0;
            int end = Mathf.Min(n, s_cursor + budget);
            for (int i = s_cursor; i < end; i++)
            {
                var e = s_entries[i];
                // A destroyed stand is removed by moving the last entry into its slot. n and end
                // shrink, and i is stepped back, so the moved entry is checked in this same pass.
                if (e.Stand == null) { s_entries[i] = s_entries[n - 1]; s_entries.RemoveAt(n - 1); n--; end = Mathf.Min(end, n); i--; continue; }
                var item = s_visual(e.Stand);
                // If the stand's item changed, or was removed, the entry's renderers are rebuilt
                // before any distance test.
                if (item != e.Item) Relist(e, item);
                // A stand with no item, or with an item that has only non-mesh renderers, has
                // nothing to flip.
                if (e.Renderers.Count == 0) continue;
                float dist = (e.Stand.transform.position - cp).sqrMagnitude;

                if (cull)
                {
                    if (e.Hidden && dist <= d2) { Restore(e, cull: true, shadow: false); c_shown++; }
                    else if (!e.Hidden && dist > d2out)
                    {
                        // Nothing enabled: leave it alone rather than fight whatever hid it.
                        bool anyOn = false;
                        for (int k = 0; k < e.Renderers.Count; k++)
                        {
                            var r = e.Renderers[k];
                            if (r != null && r.enabled) { anyOn = true; break; }
                        }
                        if (anyOn)
                        {
                            for (int k = 0; k < e.Renderers.Count; k++)
                            {
                                var r = e.Renderers[k];
                                // The slot is dropped for good, until the next Relist, so a later
                                // Restore leaves this renderer disabled.
                                if (r != null && !r.enabled) e.Renderers[k] = null; // somebody else's call now
                            }
                            for (int k = 0; k < e.Renderers.Count; k++)
                            {
                                var r = e.Renderers[k];
                                if (r != null) r.enabled = false;
                            }
                            e.Hidden = true;
                            c_hid++;
                        }
                    }
                }

                if (shadow)
                {
                    // Restoring shadows does not touch Hidden, so the cull and shadow states stay
                    // independent of each other.
                    if (e.NoShadow && dist <= s2) Restore(e, cull: false, shadow: true);
                    else if (!e.NoShadow && dist > s2out)
                    {
                        for (int k = 0; k < e.Renderers.Count; k++)
                        {
                            var r = e.Renderers[k];
                            if (r == null) continue;
                            // The mode is captured just before the cut, so Restore brings back
                            // whatever the renderer used at that moment.
                            e.Shadows[k] = r.shadowCastingMode;
                            if (r.shadowCastingMode != ShadowCastingMode.Off)
                                r.shadowCastingMode = ShadowCastingMode.Off;
                        }
                        e.NoShadow = true;
                    }
                }
            }
            // If the slice reached the end of the list, the next frame starts again at the first
            // entry.
            s_cursor = end >= n ? 0 : end;

            // Real time since startup is used, so the 30 s report keeps its pace even if the
            // game's time scale changes.
            float now = Time.realtimeSinceStartup;
            if (now >= s_nextReport)
            {
                s_nextReport = now + 30f;
                int hidden = 0, cut = 0;
                // These totals come from the whole list. c_hid and c_shown count only the flips
                // made during this window, and are reset after logging.
                foreach (var e in s_entries) { if (e.Hidden) hidden++; if (e.NoShadow) cut++; }
                EasyBakeLog.Info($"[StandItems] 30 s: {s_entries.Count} stand(s) known; "
                    + $"hung item hidden on {hidden} (past {DrawM.Value:0} m, cull {(cull ? "on" : "off")}), "
                    + $"shadow cut on {cut} (past {ShadowM.Value:0} m, {(shadow ? "on" : "off")}); "
                    + $"{c_hid} hidden / {c_shown} shown this window");
                c_hid = c_shown = 0;
            }
        }
    }
}
