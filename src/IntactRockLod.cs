/*
 * After each vanilla MineRock5.UpdateMesh, a Harmony postfix checks that the bake setting is on
 * and the rock is intact. If so, it points the rock's MeshFilter at one shared mesh keyed by
 * prefab name and vertex count, destroys recognised per-instance copies, and builds a simplified
 * LOD1 once per shared mesh. Each rock keeps a RockState component that remembers its LODGroup's
 * original LODs and owns a child object rendering that LOD1; a static set tracks these components
 * so RestoreAll can undo every rock. Damaged rocks, or rocks seen with the setting off, go through
 * Restore, which puts the saved LODs back and removes the added objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake
{
    // Intact MineRock5 rocks: one shared mesh per distinct prefab and vertex count, plus a simplified LOD1 built once
    // per shared mesh and shown past the vanilla LOD switch. Private per-instance copies that vanilla left behind are
    // destroyed once the rock points at the shared mesh. Damaged rocks keep vanilla's own mesh and LODs.
    internal static class IntactRockLod
    {
        /// <summary>
        /// Running totals for Summary. BytesFreed is an estimate of 48 bytes per vertex plus 12 per
        /// triangle, so a freed copy with 1000 vertices and 1500 triangles adds 66000.
        /// </summary>
        internal static int PrivateFreed;
        internal static long BytesFreed;

        /// <summary>
        /// s_shared is keyed "prefabName#vertexCount". s_states holds the live RockState components
        /// and loses them either through Restore or through their own OnDestroy.
        /// </summary>
        static readonly Dictionary<string, Shared> s_shared = new Dictionary<string, Shared>();
        static readonly HashSet<RockState> s_states = new HashSet<RockState>();
        static bool s_engagedSaid;

        const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        sealed class Shared
        {
            public Mesh Full, Lod1;
            public int FullVerts, TrisFull, TrisLod1;
            /// <summary>
            /// Set before simplifying, so a mesh the simplifier rejects is never retried on later
            /// updates.
            /// </summary>
            public bool Lod1Tried;
        }

        sealed class RockState : MonoBehaviour
        {
            public LODGroup Group;
            /// <summary>
            /// The LODGroup's LODs as they were when this rock first got a state, before ApplyLods
            /// rewrote them.
            /// </summary>
            public LOD[] Original;
            public GameObject Lod1;
            public string Prefab;

            /// <summary>
            /// Keeps the static set from holding components whose rock was destroyed without
            /// Restore.
            /// </summary>
            void OnDestroy() { s_states.Remove(this); }
        }

        internal static bool Enabled => BelriNiaPlugin.BakeIntactRocks != null && BelriNiaPlugin.BakeIntactRocks.Value;

        /// <summary>
        /// Out-of-range settings are clamped, to 0.05–0.99 for the height and to 4–256 for the cell
        /// count; if a setting is null, 0.8 and 16 are used.
        /// </summary>
        static float Lod1Height => BelriNiaPlugin.IntactRockLod1ScreenHeight != null
            ? Mathf.Clamp(BelriNiaPlugin.IntactRockLod1ScreenHeight.Value, 0.05f, 0.99f) : 0.8f;
        static int Detail => BelriNiaPlugin.IntactRockLod1CellsAcross != null
            ? Mathf.Clamp(BelriNiaPlugin.IntactRockLod1CellsAcross.Value, 4, 256) : 16;

        /// <summary>
        /// Any of these can be null if the field is not found; Intact then returns false and After
        /// treats a missing filter or renderer as a skip.
        /// </summary>
        static readonly FieldInfo f_hitAreas = typeof(MineRock5).GetField("m_hitAreas", F);
        static readonly FieldInfo f_meshFilter = typeof(MineRock5).GetField("m_meshFilter", F);
        static readonly FieldInfo f_meshRenderer = typeof(MineRock5).GetField("m_meshRenderer", F);
        static readonly FieldInfo f_health = typeof(MineRock5).GetField("m_health", F);
        static readonly FieldInfo f_areaHealth = typeof(MineRock5).GetNestedType("HitArea", BindingFlags.Public | BindingFlags.NonPublic)
            ?.GetField("m_health", F);

        [HarmonyPatch]
        static class UpdateMeshPatch
        {
            static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(MineRock5), "UpdateMesh");

            static void Postfix(MineRock5 __instance)
            {
                // Errors are logged and swallowed so they never propagate out of UpdateMesh.
                try { After(__instance); }
                catch (Exception ex) { EasyBakeLog.Debug("[Rocks] intact-rock pass skipped for " + __instance?.name + ": " + ex.Message); }
            }
        }

        static void After(MineRock5 rock)
        {
            if (rock == null)
            {
                return;
            }
            RockState state = rock.GetComponent<RockState>();
            // A rock that turns non-intact, or is seen with the setting off, loses any LOD1 set up
            // earlier.
            if (!Enabled || !Intact(rock))
            {
                if (state != null)
                {
                    Restore(state);
                }
                return;
            }
            MeshFilter mf = f_meshFilter?.GetValue(rock) as MeshFilter;
            MeshRenderer mr = f_meshRenderer?.GetValue(rock) as MeshRenderer;
            if (mf == null || mr == null || mf.sharedMesh == null)
            {
                return;
            }
            // A zero prefab hash means there is no network object or ZDO, so no key can be made.
            int prefab = rock.GetComponent<ZNetView>()?.GetZDO()?.GetPrefab() ?? 0;
            if (prefab == 0)
            {
                return;
            }
            GameObject prefabObj = ZNetScene.instance != null ? SafePrefab.Get(prefab) : null;
            // Falls back to the numeric hash when no ZNetScene exists or the prefab lookup fails.
            // A prefab named X with 2400 vertices gives "X#2400".
            string key = (prefabObj != null ? prefabObj.name : prefab.ToString()) + "#" + mf.sharedMesh.vertexCount;
            if (!s_shared.TryGetValue(key, out Shared shared))
            {
                // First vanilla intact mesh for this prefab: one private copy, reused by every later intact instance.
                shared = new Shared { Full = UnityEngine.Object.Instantiate(mf.sharedMesh) };
                shared.Full.name = "EBM intact rock " + key;
                shared.FullVerts = shared.Full.vertexCount;
                shared.TrisFull = Tris(shared.Full);
                s_shared[key] = shared;
                EasyBakeLog.Debug($"[Rocks] shared intact mesh for {key}: {shared.FullVerts} vertices, {shared.TrisFull} tris (built once from vanilla's own combine)");
            }
            Mesh current = mf.sharedMesh;
            if (current != shared.Full)
            {
                // A different vertex count is a different shape: leave that rock alone.
                if (current.vertexCount != shared.FullVerts)
                {
                    return;
                }
                // The filter is moved to the shared mesh before the old one is destroyed, so it
                // never refers to a destroyed mesh.
                mf.sharedMesh = shared.Full;
                // Only instance copies, recognised by name, are freed; base meshes are never touched.
                if (current.name.StartsWith("___MineRock5", StringComparison.Ordinal) ||
                    current.name.EndsWith("(Clone)", StringComparison.Ordinal) ||
                    current.name.Contains("Instance"))
                {
                    BytesFreed += current.vertexCount * 48L + Tris(current) * 12L;
                    UnityEngine.Object.Destroy(current);
                    PrivateFreed++;
                }
            }
            // Logged once per process, on the first rock that reaches this point.
            if (!s_engagedSaid)
            {
                s_engagedSaid = true;
                EasyBakeLog.Info("[Rocks] intact rocks share one mesh per prefab (first: " + key +
                    "); damaged rocks keep vanilla's own mesh");
            }
            if (!shared.Lod1Tried)
            {
                shared.Lod1Tried = true;
                Bounds b = shared.Full.bounds;
                // Cell size is the largest bounds dimension divided by Detail: a rock 12 m across
                // at detail 16 uses 0.75 m cells.
                float cell = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) / Detail;
                shared.Lod1 = EbmMeshSimplify.Simplify(shared.Full, cell, out _, out int outTris);
                if (shared.Lod1 != null)
                {
                    shared.Lod1.name = "EBM intact rock LOD1 " + key;
                    shared.TrisLod1 = outTris;
                    // Passing true drops the CPU-side copy, so this LOD1 mesh can no longer be
                    // read from scripts afterwards.
                    shared.Lod1.UploadMeshData(true);
                }
                EasyBakeLog.Debug("[Rocks] LOD1 for " + key + ": " + (shared.Lod1 != null
                    ? $"{shared.TrisLod1} tris of {shared.TrisFull} ({100f * shared.TrisLod1 / Mathf.Max(1, shared.TrisFull):0}%), cell {cell:0.00} m"
                    : "simplifier returned nothing: no LOD1"));
            }
            if (shared.Lod1 == null)
            {
                return;
            }
            LODGroup group = rock.GetComponentInChildren<LODGroup>();
            if (group == null)
            {
                return;
            }
            // Only the first intact pass for a rock builds the state and holder; later passes only
            // reapply the LODs.
            if (state == null)
            {
                state = rock.gameObject.AddComponent<RockState>();
                state.Group = group;
                state.Original = group.GetLODs();
                state.Prefab = key;

                // The holder is parented to the mesh filter's transform without keeping world
                // position, so it shares the rock's pose. It takes the layer, materials, shadow
                // and probe settings of the vanilla renderer so both levels look and light alike.
                var holder = new GameObject("EBM_IntactRockLod1") { layer = mr.gameObject.layer };
                holder.transform.SetParent(mf.transform, false);
                holder.AddComponent<MeshFilter>().sharedMesh = shared.Lod1;
                Renderer r = holder.AddComponent<MeshRenderer>();
                r.sharedMaterials = mr.sharedMaterials;
                r.shadowCastingMode = mr.shadowCastingMode;
                r.receiveShadows = mr.receiveShadows;
                r.lightProbeUsage = mr.lightProbeUsage;
                r.reflectionProbeUsage = mr.reflectionProbeUsage;
                state.Lod1 = holder;
                s_states.Add(state);
            }
            ApplyLods(state, group);
        }

        static void ApplyLods(RockState state, LODGroup lg)
        {
            // The group is rebuilt with two levels. The renderers currently in LOD0 show above
            // lod1Height, our renderer shows from there down to vanilla's first switch height, and
            // below that the rock is culled.
            LOD[] lods = lg.GetLODs();
            if (lods.Length == 0 || state.Original == null || state.Original.Length == 0)
            {
                return;
            }
            Renderer[] vanillaLod1 = lods[0].renderers;
            float vanillaHeight = state.Original[0].screenRelativeTransitionHeight;
            // LOD heights must decrease, so ours sits at least 0.01 above vanilla's. With vanilla
            // at 0.1 and the setting at 0.8, the result is 0.8 then 0.1; with the setting at 0.05,
            // it becomes 0.11.
            float lod1Height = Mathf.Max(Lod1Height, vanillaHeight + 0.01f);
            Renderer ours = state.Lod1.GetComponent<MeshRenderer>();
            lg.SetLODs(new LOD[] { new LOD(lod1Height, vanillaLod1), new LOD(vanillaHeight, new[] { ours }) });
        }

        static void Restore(RockState state)
        {
            try
            {
                if (state.Group != null && state.Original != null && state.Original.Length > 0)
                {
                    LOD[] cur = state.Group.GetLODs();
                    // The clone copies the saved array, and LOD0 then takes the renderers the
                    // group holds now rather than those saved earlier.
                    var put = (LOD[])state.Original.Clone();
                    if (cur.Length > 0)
                    {
                        put[0].renderers = cur[0].renderers;
                    }
                    state.Group.SetLODs(put);
                }
                if (state.Lod1 != null)
                {
                    UnityEngine.Object.Destroy(state.Lod1);
                }
            }
            finally
            {
                // Runs even if restoring the LODs throws, so the set and the component never
                // outlive a failed restore.
                s_states.Remove(state);
                UnityEngine.Object.Destroy(state);
            }
        }

        internal static void RestoreAll()
        {
            // Iterates a copy because Restore removes entries from s_states.
            foreach (RockState state in new List<RockState>(s_states))
            {
                if (state != null)
                {
                    Restore(state);
                }
            }
        }

        // Intact means every hit area still has at least the rock's full health.
        static bool Intact(MineRock5 rock)
        {
            if (f_hitAreas == null || f_health == null || f_areaHealth == null)
            {
                return false;
            }
            // The rock's health is compared against each hit area's health; an absent or empty
            // area list counts as not intact.
            float health = (float)f_health.GetValue(rock);
            if (!(f_hitAreas.GetValue(rock) is IList areas) || areas.Count == 0)
            {
                return false;
            }
            foreach (object a in areas)
            {
                if ((float)f_areaHealth.GetValue(a) < health)
                {
                    return false;
                }
            }
            return true;
        }

        static int Tris(Mesh m)
        {
            int n = 0;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                // Counts triangles as index count divided by three over all submeshes.
                n += (int)(m.GetIndexCount(s) / 3);
            }
            return n;
        }

        internal static string Summary()
        {
            // Counts only rocks whose LOD1 holder still exists.
            int live = 0;
            foreach (RockState st in s_states)
            {
                if (st != null && st.Lod1 != null)
                {
                    live++;
                }
            }
            var sizes = new List<string>();
            foreach (KeyValuePair<string, Shared> shared in s_shared)
            {
                sizes.Add(shared.Key + " " + shared.Value.TrisFull + (shared.Value.Lod1 != null
                    ? "->" + shared.Value.TrisLod1 : ""));
            }
            return $"[Rocks] bake {(Enabled ? "ON" : "off")}: {s_shared.Count} shared prefab mesh(es) [{string.Join(", ", sizes.ToArray())}],"
                + $" {live} rock(s) with our LOD1, {PrivateFreed} private mesh(es) freed (~{BytesFreed / (1024.0 * 1024.0):0.0} MB);"
                + $" LOD1 below screen {Lod1Height:0.00}, detail {Detail} cells";
        }
    }
}
