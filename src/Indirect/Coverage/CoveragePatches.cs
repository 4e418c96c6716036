using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
    /// <summary>
    /// Indirect coverage of live vanilla objects (trees, rocks, destructibles, pickables): the hooks that
    /// hand them to the indirect batches and back to Unity when the game changes them, and the coverage
    /// console commands.
    /// </summary>
    internal static partial class CoveragePatches
    {
        /// <summary>
        /// Set once per process, so the hooks and console commands in the scene Awake postfix are
        /// added only on the first scene load.
        /// </summary>
        private static bool s_registered;
        private static bool s_engagedSaid;
        /// <summary>
        /// Last Active value acted on; the scene Awake postfix resyncs it so a stale value from the
        /// previous scene does not trigger a walk or a release.
        /// </summary>
        private static bool s_wasActive;

        // ebm_set: show or change one config key live.
        internal static string EbmSetCommand(string[] args)
        {
            ConfigFile cfg = BelriNiaPlugin.Instance != null ? BelriNiaPlugin.Instance.Config : null;
            if (cfg == null)
            {
                return "[ebm_set] no EBM config";
            }

            if (args == null || args.Length < 2)
            {
                return "[ebm_set] usage: ebm_set <Key> [value] | ebm_set <Section> <Key> [value]";
            }

            // ebm_set <Section> <Key> first (exact names, case-insensitive), then ebm_set <Key> when
            // the key name is unambiguous across sections; args past the key are one value string,
            // so "PCMaterialWriteback Auto" does what you'd expect.
            string matched = null;
            string setting;
            string value = null;
            ConfigEntryBase entry = null;
            int hits = 0;
            // The section form is tried only with at least three args and takes the first exact
            // match. Otherwise args[1] is the key and everything after it is the value, so
            // "ebm_set Foo Bar" with no section Foo reads key Foo, value "Bar".
            // A section name spans as many args as it has words ("90 - Debugging" is three).
            int words = 1;
            if (args.Length >= 3)
            {
                foreach (ConfigDefinition definition in cfg.Keys)
                {
                    words = definition.Section.Split(' ').Length;
                    if (args.Length >= 2 + words &&
                        string.Equals(definition.Section, string.Join(" ", args, 1, words), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(definition.Key, args[1 + words], StringComparison.OrdinalIgnoreCase))
                    {
                        entry = cfg[definition]; hits = 1; matched = definition.Section;
                        break;
                    }
                }
            }
            if (entry != null)
            {
                setting = args[1 + words];
                // Args ["ebm_set", "General", "Mode", "Auto", "Fast"] give the value "Auto Fast".
                if (args.Length >= 3 + words) value = string.Join(" ", args, 2 + words, args.Length - 2 - words);
            }
            else
            {
                setting = args[1];
                if (args.Length >= 3) value = string.Join(" ", args, 2, args.Length - 2);
                foreach (ConfigDefinition definition in cfg.Keys)
                {
                    if (!string.Equals(definition.Key, setting, StringComparison.OrdinalIgnoreCase)) continue;
                    // The first match is kept and each later one only grows the section list, e.g.
                    // sections A and B give "A, B". Any count above one makes the call ambiguous.
                    if (hits++ == 0) entry = cfg[definition];
                    else matched = matched == null ? entry.Definition.Section + ", " + definition.Section : matched + ", " + definition.Section;
                }
                if (hits > 1)
                {
                    return "[ebm_set] '" + setting + "' is in several sections (" + matched + "): ebm_set <Section> " + setting + " [value]";
                }
            }
            if (entry == null)
            {
                return "[ebm_set] no EBM key named '" + setting + "'";
            }

            string label = "[" + entry.Definition.Section + "] " + entry.Definition.Key;
            // No value given: report only, nothing is written.
            if (value == null)
            {
                return "[ebm_set] " + label + " = " + entry.GetSerializedValue() + " (" + entry.SettingType.Name + ")";
            }

            // Read before the assignment so the reply can show old and new.
            string before = entry.GetSerializedValue();
            try
            {
                // Conversion runs before the assignment, so a value that fails to parse leaves the
                // entry untouched.
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            }
            catch (Exception e)
            {
                return "[ebm_set] " + label + ": '" + value + "' is not a " + entry.SettingType.Name + " (" + e.GetType().Name + ")";
            }

            return "[ebm_set] " + label + ": " + before + " -> " + entry.GetSerializedValue();
        }

        // First indirect batch entry in this process session.
        internal static void SayEngagedOnce(CoverageRules.Verdict v)
        {
            if (s_engagedSaid)
            {
                return;
            }

            s_engagedSaid = true;
            EasyBakeLog.Info("[Coverage] live trees / rocks / pickables now draw through EBM's indirect batches (first: " + (v != null ? v.Name : null) + "); see ebm_coverage");
        }

        // Refused verdicts get nothing; an object already covered is refreshed, otherwise it gets a
        // CoveredObject carrying its verdict.
        private static CoveredObject Attach(ZNetView view)
        {
            if (view == null)
            {
                return null;
            }

            // Without a ZDO there is no prefab to judge, so the object is never covered.
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return null;
            }

            GameObject go = view.gameObject;
            CoverageRules.Verdict verdict = CoverageRules.For(zdo.GetPrefab(), go);
            if (verdict.Refusal != null)
            {
                return null;
            }

            // An existing covered object is refreshed even if a suppressed-visuals component was
            // added since; the check below only blocks new coverage.
            CoveredObject co = go.GetComponent<CoveredObject>();
            if (co != null)
            {
                co.Refresh();
                return co;
            }

            if (go.GetComponent<EasyBakeSuppressedVisuals>() != null)
            {
                return null;
            }

            co = go.AddComponent<CoveredObject>();
            co.Verdict = verdict;
            return co;
        }

        // Indirect batches turned on or off: pick up the live objects already loaded, or hand every
        // covered one back so each is drawn by Unity again. No change since the last call: no-op.
        private static void OnActiveChanged()
        {
            bool active = IndirectBatches.Active;
            if (active == s_wasActive)
            {
                return;
            }

            s_wasActive = active;
            // Counts are read before the release empties them, so the log reports what was handed
            // back.
            int previous = active ? 0 : CoveredObject.CoveredObjects;
            int pieces = active ? 0 : CoveredObject.Handles;
            if (!active)
            {
                CoverageRegistry.Clear();
                CoveredObject.ReleaseEverything();
                PrefabCoverage.RestoreAll("indirect batches off");
                EasyBakeLog.Info("[Coverage] indirect batches off: every covered object is drawn by Unity again; acted on " + previous + " covered object(s) (" + pieces + " instance(s) left the tables)" + (previous == 0 ? "; no targets in this scene" : ""));
                return;
            }

            // A failed prefab-mode apply is only logged; the walk over loaded objects still runs.
            try { PrefabCoverage.Apply(); }
            catch (Exception e) { EasyBakeLog.Debug("[Coverage] prefab mode apply skipped: " + e.Message); }

            Dictionary<ZDO, ZNetView> views = ZoneTracker.SceneInstances();
            int walked = 0;
            int acted = 0;
            if (views != null)
            {
                foreach (KeyValuePair<ZDO, ZNetView> kv in views)
                {
                    if (kv.Value == null)
                    {
                        continue;
                    }

                    // Counts refreshed existing covered objects as well as new ones.
                    if (Attach(kv.Value) != null)
                    {
                        acted++;
                    }

                    walked++;
                }
            }

            EasyBakeLog.Debug("[Coverage] indirect batches on: " + walked + " loaded object(s) checked");
            EasyBakeLog.Info("[Coverage] indirect batches on: walked " + walked + " loaded object(s), acted on " + acted + " (handed to the indirect path; registry-filed ones attach as they come in reach)" + (acted == 0 ? "; none attached at once" : ""));
        }

        private static void RefreshOf(Component c, string reason)
        {
            CoveredObject co = c != null ? c.GetComponent<CoveredObject>() : null;
            if (co != null)
            {
                co.RefreshIfChanged(reason);
            }
        }

        private static void RefreshOf(Component c)
        {
            RefreshOf(c, "vanilla hook");
        }

        internal static bool LookSetOn(GameObject go, List<Material> materials)
        {
            return PerObjectLookWatch.LookSetOn(go, materials);
        }
    }
}
