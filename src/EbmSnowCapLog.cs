/*
 * Watches each piece's snow-cap state after the game refreshes its snow visual and writes one
 * debug line per change, giving location, biome, distance from the local player, buildup and saved
 * snow. The postfix keeps, in s_onAt and keyed by Unity instance id, the time each cap was seen
 * turning on, so the matching off line can say how long it showed. Report stands apart from the
 * patch: it walks every loaded piece once and returns two summary lines.
 */
using System.Collections.Generic;
using System.Linq;
using BelriNia.EasyBake.Indirect.Coverage;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Logs when a piece's snow cap turns on or off, up to a fixed number of lines, and reports a summary.
    [HarmonyPatch(typeof(WearNTear), "UpdateSnowVisual")]
    internal static class EbmSnowCapLog
    {
        /// <summary>
        /// Counts logged transitions, not calls; once s_lines reaches this, the postfix returns
        /// before touching s_onAt, so entries for caps still on at that moment stay there.
        /// </summary>
        private const int MaxLines = 400;
        private static int s_lines;

        /// <summary>
        /// Instance id to Time.unscaledTime when the cap was seen turning on; a present key is the
        /// only record that the previous state was on.
        /// </summary>
        private static readonly Dictionary<int, float> s_onAt = new Dictionary<int, float>();
        /// <summary>
        /// Reused scratch block for Report; GetPropertyBlock overwrites it with each renderer's own
        /// values before it is read.
        /// </summary>
        private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();
        private static readonly int s_snowLevel = Shader.PropertyToID("_SnowLevel");

        /// <summary>
        /// True when any of the three snow objects is active by its own flag (activeSelf), so a cap
        /// under an inactive parent still counts as shown.
        /// </summary>
        private static bool CapShown(WearNTear wear)
        {
            return (wear.m_snow != null && wear.m_snow.gameObject.activeSelf)
                || (wear.m_snowWorn != null && wear.m_snowWorn.gameObject.activeSelf)
                || (wear.m_snowBroken != null && wear.m_snowBroken.gameObject.activeSelf);
        }

        private static string Where(WearNTear wear)
        {
            Vector3 position = wear.transform.position;
            Player player = Player.m_localPlayer;
            string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position).ToString() : "?";
            // -1 marks no valid network view, and distance below uses -1 for no local player, so
            // neither reads as a real zero.
            float saved = -1f;
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                saved = view.GetZDO().GetFloat(ZDOVars.s_snow, 0f);
            }
            float distance = player != null ? Vector3.Distance(player.transform.position, position) : -1f;
            return string.Format("{0} at {1:F0}, biome {2}, {3:0} m away, buildup {4:0.##}, saved {5:0.##}, {6}",
                Utils.GetPrefabName(wear.gameObject.name), position, biome, distance, wear.m_snowBuildup, saved, Drawn(wear));
        }

        private static string Drawn(WearNTear wear)
        {
            return (wear.GetComponent<CoveredObject>() != null ? "covered" : "not covered")
                + ", "
                + (wear.GetComponent<EasyBakeSuppressedVisuals>() != null ? "baked" : "own renderers");
        }

        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance)
        {
            // Pieces with no m_snow object have no cap to track; the debug flag is checked on
            // every call, so turning it off stops both logging and state updates.
            if (__instance == null || __instance.m_snow == null || s_lines >= MaxLines || !EasyBakeLog.DebugOn())
            {
                return;
            }
            int id = __instance.GetInstanceID();
            bool shown = CapShown(__instance);
            bool wasShown = s_onAt.TryGetValue(id, out float onAt);
            if (shown == wasShown)
            {
                return;
            }
            s_lines++;
            if (shown)
            {
                s_onAt[id] = Time.unscaledTime;
                EasyBakeLog.Debug("[SnowCap] on: " + Where(__instance));
                return;
            }
            s_onAt.Remove(id);
            // onAt is the time stored by the on line, e.g. on at 10.0 s and off at 12.5 s logs
            // "off after 2.5 s".
            EasyBakeLog.Debug(string.Format("[SnowCap] off after {0:0.0} s: ", Time.unscaledTime - onAt) + Where(__instance));
        }

        internal static IEnumerable<string> Report()
        {
            List<string> lines = new List<string>();
            List<WearNTear> all = WearNTear.GetAllInstances();
            Player player = Player.m_localPlayer;
            int withCap = 0;
            int showing = 0;
            int savedSnow = 0;
            int near = 0;
            int nearWithLevel = 0;
            int showingCovered = 0;
            int showingBaked = 0;
            Dictionary<string, int> byPrefab = new Dictionary<string, int>();
            foreach (WearNTear wear in all)
            {
                if (wear == null || wear.m_snow == null)
                {
                    continue;
                }
                withCap++;
                ZNetView view = wear.GetComponent<ZNetView>();
                // Same 0.25 threshold as the summary text; a piece without a valid view is not
                // counted.
                if (view != null && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_snow, 0f) > 0.25f)
                {
                    savedSnow++;
                }
                if (CapShown(wear))
                {
                    showing++;
                    if (wear.GetComponent<CoveredObject>() != null)
                    {
                        showingCovered++;
                    }
                    if (wear.GetComponent<EasyBakeSuppressedVisuals>() != null)
                    {
                        showingBaked++;
                    }
                    string name = Utils.GetPrefabName(wear.gameObject.name);
                    byPrefab.TryGetValue(name, out int count);
                    byPrefab[name] = count + 1;
                }
                // Squared distance against 40000 = 200 squared avoids a square root per piece and
                // matches the 200 m in the summary.
                if (player != null && (wear.transform.position - player.transform.position).sqrMagnitude < 40000f)
                {
                    near++;
                    // Only the first MeshRenderer found in the piece's hierarchy is checked for a
                    // per-renderer _SnowLevel.
                    MeshRenderer renderer = wear.GetComponentInChildren<MeshRenderer>();
                    if (renderer != null)
                    {
                        renderer.GetPropertyBlock(s_block);
                        if (s_block.HasFloat(s_snowLevel) && s_block.GetFloat(s_snowLevel) > 0f)
                        {
                            nearWithLevel++;
                        }
                    }
                }
            }
            lines.Add(string.Format("[SnowCap] {0} pieces with a cap of {1} loaded; {2} caps showing ({3} on covered pieces, {4} on baked pieces); {5} with saved snow over 0.25; within 200 m: {6} pieces, {7} with a per-piece _SnowLevel above 0",
                withCap, all.Count, showing, showingCovered, showingBaked, savedSnow, near, nearWithLevel));
            // Prefabs sorted by how many caps they show, highest first, at most 20 entries.
            lines.Add("[SnowCap] showing by prefab: " + (byPrefab.Count > 0
                ? string.Join(", ", byPrefab.OrderByDescending(p => p.Value).Take(20).Select(p => p.Key + " x" + p.Value.ToString()).ToArray())
                : "none"));
            return lines;
        }
    }
}
