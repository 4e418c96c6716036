using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Per prefab, once per scene: whether the bake may draw it and whether its creation may be skipped once a
    // bake draws it. Anything that crafts, stores, lights, protects, comforts or animates is always created.
    internal static class SkipEligibility
    {
        internal sealed class PrefabInfo
        {
            /// <summary>A building piece (WearNTear): a stand-in for it is treated as solid ground.</summary>
            public bool HasWear;
            /// <summary>The bake may draw it: a plain building piece (or skippable vegetation).</summary>
            public bool Bakeable;
            public bool Invulnerable;
            /// <summary>Its creation may be skipped while a bake draws it.</summary>
            public bool SkipOk;
            /// <summary>Why it is not baked or not skipped; null when both hold.</summary>
            public string Why;
        }

        internal static bool DamageableSkipAllowed;
        internal static bool VegetationSkipAllowed;
        internal static ConfigEntry<bool> SnowLayerKey;
        /// <summary>Verdicts this season that kept a piece real for its snow cap.</summary>
        internal static int WinterKeptCount;

        private static readonly Dictionary<int, PrefabInfo> s_info = new Dictionary<int, PrefabInfo>();
        private static bool s_layerDrawsTops;

        // Components that make a piece more than structure: it must exist to work.
        private static readonly HashSet<string> s_stateful = new HashSet<string>
        {
            "CraftingStation", "StationExtension", "Container", "Light", "Fireplace", "PrivateArea", "Bed", "Door",
            "Animator", "Animation", "ParticleSystem", "Smelter", "Beehive", "Fermenter", "CookingStation", "Sign",
            "ItemStand", "ArmorStand", "TeleportWorld", "ShieldGenerator", "Ship", "Vagon", "Chair", "Ladder",
            "Windmill", "Turret", "AudioSource", "ZSFX", "Plant", "Pickable", "Incinerator", "Trap", "MapTable",
            "Wearable", "Radiator", "Aoe", "EffectArea", "Rigidbody", "SkinnedMeshRenderer", "Talker", "Switch",
        };

        internal static PrefabInfo Get(int prefabHash)
        {
            if (s_info.TryGetValue(prefabHash, out PrefabInfo info)) return info;
            info = Judge(SafePrefab.Get(prefabHash));
            // Without a scene the verdict is not kept, so it is judged again once prefabs exist.
            if (ZNetScene.instance != null) s_info[prefabHash] = info;
            return info;
        }

        private static PrefabInfo Judge(GameObject prefab)
        {
            var info = new PrefabInfo();
            if (prefab == null) { info.Why = "no prefab"; return info; }
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            info.HasWear = wnt != null;
            bool vegetation = !info.HasWear && VegetationSkipAllowed
                && VegetationInstancing.IsSkipCandidate(VegetationInstancing.KindOf(prefab));
            if ((!info.HasWear || prefab.GetComponent<Piece>() == null) && !vegetation) { info.Why = "not a building piece"; return info; }
            if (ZoneTracker.Excluded(prefab.name)) { info.Why = "in ExcludedPrefabs"; return info; }
            if (CoreLink.IsExcludedFromBaking(prefab)) { info.Why = "excluded by a mod"; return info; }
            if (ModdedPrefabGate.Refuses(prefab, out string modded)) { info.Why = modded ?? "another mod's piece"; return info; }
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                if (c != null && s_stateful.Contains(c.GetType().Name)) { info.Why = "has a " + c.GetType().Name; return info; }
            info.Bakeable = true;
            info.Invulnerable = vegetation || InvulnerableClassifier.IsInvulnerable(wnt);
            if (!info.Invulnerable && !DamageableSkipAllowed) { info.Why = "damageable (SkipDamageablePieces off)"; return info; }
            // In a snow season a piece with its own snow cap stays real unless the season mod draws the tops.
            if (wnt != null && wnt.m_snow != null && SnowFeed.Active && !(s_layerDrawsTops && SnowLayerKey != null && SnowLayerKey.Value))
            {
                WinterKeptCount++;
                info.Why = "keeps its own snow cap (winter)";
                return info;
            }
            info.SkipOk = true;
            return info;
        }

        internal static void Clear()
        {
            s_info.Clear();
        }

        internal static void BindSnowLayer(ConfigFile config)
        {
            SnowLayerKey = EbmConfigMove.Bind(config, "08 - Snow And Seasons", "Baked Pieces Under Snow Layer", true,
                "While the season mod's snow layer draws the snow tops, pieces with their own snow cap may be skipped like any other baked piece. Off = such pieces stay real in winter.");
        }

        internal static void CapsCoverChanged(string why)
        {
            EasyBakeLog.Info("[Skip] " + why + ": skip verdicts judged again, skipped pieces handed back");
            Clear();
            int n = ZoneTracker.SkippedTotal(out int zones);
            ZoneTracker.HandBackAllSkipped();
            EbmChurn.NoteSeasonRecheck(zones, n);
        }

        internal static void SnowLayerChanged(string why, bool drawsTops)
        {
            s_layerDrawsTops = drawsTops;
            if (!drawsTops) WinterKeptCount = 0;
            CapsCoverChanged("snow layer: " + why);
        }
    }
}
