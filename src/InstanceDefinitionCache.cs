using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    //   Instancing definitions by key (prefab and look), each built once . A key that cannot be instanced is
    // remembered as such, together with its reason, so asking about it later does not build it again .
    internal static class InstanceDefinitionCache
    {
        //   Drops every key that was remembered as rejected, so it is built again the next time it is asked for .
        public static int ForgetRejections()
        {
            // Keys are gathered first, because removing from a Dictionary while it is being
            // enumerated throws.
            List<InstanceKey> stale = new List<InstanceKey>();
            foreach (KeyValuePair<InstanceKey, InstanceDefinition> kv in _byKey)
            {
                // A null value marks a rejection; built definitions are never dropped here, even
                // ones that are no longer alive.
                if (kv.Value == null) stale.Add(kv.Key);
            }
            foreach (InstanceKey key in stale)
            {
                _byKey.Remove(key);
                _reasonByKey.Remove(key);
            }
            return stale.Count;
        }

        public static void Clear()
        {
            _byKey.Clear();
            // All three maps are emptied, so the counts by reason restart too; ForgetRejections
            // leaves those counts as they are.
            _rejectionsByReason.Clear();
            _reasonByKey.Clear();
        }

        // Why a key could not be instanced, as TryBuild gave it .
        public static string WhyNot(InstanceKey key)
        {
            string reason;
            // An unknown key and a rejection stored with a null reason give the same fallback
            // text.
            return _reasonByKey.TryGetValue(key, out reason) && reason != null ? reason : "no reason recorded";
        }

        public static void Forget(InstanceKey key)
        {
            _byKey.Remove(key);
        }

        public static bool TryGet(InstanceKey key, out InstanceDefinition definition)
        {
            if (_byKey.TryGetValue(key, out definition))
            {
                // A cached rejection stays a rejection; a definition that is still alive is reused as built .
                if (definition == null) return false;
                if (definition.IsAlive()) return true;

                // The definition is no longer alive, so it is built again
                _byKey.Remove(key);
            }

            // Without a ZNetScene, TryBuild is handed a null prefab, and its outcome is cached
            // like any other.
            GameObject prefab = ZNetScene.instance != null
                ? SafePrefab.Get(key.PrefabHash)
                : null;
            string reason;
            InstanceDefinition.TryBuild(prefab, key.Look, out definition, out reason);

            // Every newly built definition is described once at the debug level .
            if (definition != null && prefab != null && EasyBakeLog.DebugOn())
            {
                EasyBakeLog.Debug(
                    "[Instancing] definition '" + prefab.name + "' (" + key.Look + "): "
                    + definition.Parts.Length + " part(s), bounds " + definition.MeshBounds.center
                    + " size " + definition.MeshBounds.size
                    + ", offset pos " + (Vector3)definition.LocalOffset.GetColumn(3)
                    + ", shadows " + definition.CastsShadows
                    + ". Parts: " + InstanceDefinition.Describe(definition.Parts));
            }

            // A rejection is stored as null too, so the next TryGet returns false at once instead
            // of building again.
            _byKey[key] = definition;
            if (definition == null)
            {
                // The reason rides with the rejection, so it can be asked for later .
                _reasonByKey[key] = reason;
            }
            else
            {
                // A success drops any reason left over from an earlier rejection of the same key.
                _reasonByKey.Remove(key);
            }

            // Rejections are counted by reason whatever the switch says; the switch only gates the trace line .
            if (definition == null && reason != null)
            {
                int previous;
                _rejectionsByReason.TryGetValue(reason, out previous);
                _rejectionsByReason[reason] = previous + 1;
                if (BelriNiaPlugin.BatchingVerbose.Value)
                {
                    string name = prefab != null ? prefab.name : key.PrefabHash.ToString();
                    EasyBakeLog.Debug("[Instancing] '" + name + "' (" + key.Look
                        + ") not instanceable: " + reason + ".");
                }
            }

            return definition != null;
        }

        // Each reason once, with how many keys it rejected .
        public static string DescribeRejections()
        {
            if (_rejectionsByReason.Count == 0) return "none";

            List<string> parts = new List<string>(_rejectionsByReason.Count);
            foreach (KeyValuePair<string, int> kv in _rejectionsByReason)
            {
                // Each entry reads like "reason x3".
                parts.Add(kv.Key + " x" + kv.Value);
            }
            // The map iterates in hash order, so the list is sorted ordinally to keep the text stable
            parts.Sort(System.StringComparer.Ordinal);
            return string.Join(", ", parts.ToArray());
        }

        private static readonly Dictionary<InstanceKey, InstanceDefinition> _byKey = new Dictionary<InstanceKey, InstanceDefinition>();
        private static readonly Dictionary<string, int> _rejectionsByReason = new Dictionary<string, int>();
        private static readonly Dictionary<InstanceKey, string> _reasonByKey = new Dictionary<InstanceKey, string>();
    }
}
