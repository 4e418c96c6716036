using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake;

/// <summary>
/// How one prefab look is drawn as GPU instances: its parts (one per renderer submesh, the first part's
/// transform is the instance matrix), their bounds and shadow casting. Built once per key
/// (InstanceDefinitionCache) from the prefab's shown renderers.
/// </summary>
internal sealed class InstanceDefinition
{
    public InstancePart[] Parts;
    /// <summary>Per-level meshes for the indirect path; null: the parts are drawn instead.</summary>
    public LodPart[] LodParts;
    public bool CastsShadows;
    /// <summary>Piece root to the first part: instance matrix = piece matrix * LocalOffset.</summary>
    public Matrix4x4 LocalOffset;
    /// <summary>All parts' mesh bounds in the first part's space.</summary>
    public Bounds MeshBounds;

    private static readonly Dictionary<int, Material> s_instancing = new Dictionary<int, Material>();
    private static readonly Dictionary<int, Material> s_late = new Dictionary<int, Material>();
    private static readonly Dictionary<Material, Material> s_sourceOf = new Dictionary<Material, Material>();
    private static readonly List<Material> s_mats = new List<Material>();
    private static int s_follows;

    /// <summary>Alive while every part still has its mesh and material (a scene change destroys them).</summary>
    public bool IsAlive()
    {
        if (Parts == null) return false;
        foreach (InstancePart p in Parts)
            if (p.NearMesh == null || p.RenderParams.material == null) return false;
        return true;
    }

    internal static bool TryBuild(GameObject prefab, WearLook look, out InstanceDefinition definition, out string reason)
    {
        definition = null;
        if (prefab == null) { reason = "no prefab"; return false; }
        if (prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) { reason = "skinned mesh"; return false; }
        // Renderers of LOD levels past the first are the far meshes, not parts of their own.
        var lod0 = new HashSet<Renderer>();
        var later = new Dictionary<Renderer, Mesh>();
        LODGroup lodGroup = prefab.GetComponentInChildren<LODGroup>(true);
        LOD[] lods = lodGroup != null ? lodGroup.GetLODs() : null;
        if (lods != null && lods.Length > 0)
        {
            if (lods[0].renderers != null) foreach (Renderer r in lods[0].renderers) if (r != null) lod0.Add(r);
            for (int i = 1; i < lods.Length; i++)
                if (lods[i].renderers != null) foreach (Renderer r in lods[i].renderers) if (r != null) later[r] = null;
        }
        Renderer[] far = lods != null && lods.Length > 1 ? lods[1].renderers : null;

        Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
        var parts = new List<InstancePart>();
        Matrix4x4 firstInv = Matrix4x4.identity;
        bool transparentOut = BelriNiaPlugin.BatchingExcludeTransparent != null && BelriNiaPlugin.BatchingExcludeTransparent.Value;
        int renderers = 0;
        foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null || !mr.enabled || later.ContainsKey(mr) || !WearLooks.IsShown(prefab, look, mr.transform)) continue;
            MeshFilter mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            if (mr.HasPropertyBlock()) { reason = "a renderer has a property block"; return false; }
            Mesh mesh = mf.sharedMesh;
            // The far mesh: the LOD1 renderer at the same slot, else the near mesh.
            Mesh farMesh = mesh;
            if (lod0.Contains(mr) && far != null)
            {
                int slot = System.Array.IndexOf(lods[0].renderers, mr);
                MeshFilter ff = slot >= 0 && slot < far.Length && far[slot] != null ? far[slot].GetComponent<MeshFilter>() : null;
                if (ff != null && ff.sharedMesh != null) farMesh = ff.sharedMesh;
            }
            Matrix4x4 local = toRoot * mr.transform.localToWorldMatrix;
            if (parts.Count == 0) { definition = new InstanceDefinition { LocalOffset = local }; firstInv = local.inverse; }
            renderers++;
            mr.GetSharedMaterials(s_mats);
            int subs = Mathf.Min(mesh.subMeshCount, s_mats.Count);
            for (int sub = 0; sub < subs; sub++)
            {
                Material mat = s_mats[sub];
                if (mat == null) continue;
                if (transparentOut && mat.renderQueue >= 2500) { s_mats.Clear(); definition = null; reason = "transparent material '" + mat.name + "'"; return false; }
                var rp = new RenderParams(InstancingMaterial(mat))
                {
                    shadowCastingMode = mr.shadowCastingMode,
                    receiveShadows = mr.receiveShadows,
                    layer = mr.gameObject.layer,
                    lightProbeUsage = mr.lightProbeUsage,
                    reflectionProbeUsage = mr.reflectionProbeUsage,
                };
                parts.Add(new InstancePart
                {
                    NearMesh = mesh,
                    FarMesh = farMesh.subMeshCount > sub ? farMesh : mesh,
                    SubMesh = sub,
                    FromFirst = firstInv * local,
                    RenderParams = rp,
                    SourceRenderer = mr,
                    SourceIndex = sub,
                    SourceMaterial = mat,
                });
            }
            s_mats.Clear();
        }
        if (parts.Count == 0) { definition = null; reason = "no shown renderer with a mesh"; return false; }
        if (renderers > 1 && !(BelriNiaPlugin.BatchingMultiPartPieces != null && BelriNiaPlugin.BatchingMultiPartPieces.Value))
        { definition = null; reason = "several meshes (MultiPartInstancing off)"; return false; }

        definition.Parts = parts.ToArray();
        Bounds b = parts[0].NearMesh.bounds;
        foreach (InstancePart p in parts)
        {
            Bounds mb = p.NearMesh.bounds;
            Vector3 c = mb.center, e = mb.extents;
            for (int k = 0; k < 8; k++)
                b.Encapsulate(p.FromFirst.MultiplyPoint3x4(c + new Vector3((k & 1) != 0 ? e.x : -e.x, (k & 2) != 0 ? e.y : -e.y, (k & 4) != 0 ? e.z : -e.z)));
            if (p.RenderParams.shadowCastingMode != ShadowCastingMode.Off) definition.CastsShadows = true;
        }
        definition.MeshBounds = b;
        reason = null;
        return true;
    }

    /// <summary>One line per part: mesh, submesh, material.</summary>
    internal static string Describe(InstancePart[] parts)
    {
        if (parts == null) return "none";
        var sb = new StringBuilder();
        foreach (InstancePart p in parts)
            sb.Append(sb.Length > 0 ? "; " : "").Append(p.NearMesh != null ? p.NearMesh.name : "?").Append('[').Append(p.SubMesh).Append("] ")
              .Append(p.RenderParams.material != null ? p.RenderParams.material.name : "?")
              .Append(p.FarMesh != p.NearMesh && p.FarMesh != null ? " far " + p.FarMesh.name : "");
        return sb.ToString();
    }

    /// <summary>The material with GPU instancing on: the source itself when it has it, else one shared copy.</summary>
    private static Material InstancingMaterial(Material source)
    {
        if (source.enableInstancing) return source;
        int id = source.GetInstanceID();
        if (s_instancing.TryGetValue(id, out Material copy) && copy != null) return copy;
        copy = new Material(source) { name = source.name + " (EBM instanced)", enableInstancing = true };
        s_instancing[id] = copy;
        s_sourceOf[copy] = source;
        return copy;
    }

    internal static Material InstancingMaterialPublic(Material source) => source != null ? InstancingMaterial(source) : null;

    internal static void AnnounceFollow()
    {
        if (s_follows++ == 0) EasyBakeLog.Info("[Instancing] a baked part followed its renderer to a new material (further ones at debug level)");
    }

    /// <summary>An instancing copy takes on what was set on its source material since (snow, wetness).</summary>
    internal static void FollowSource(Material m)
    {
        if (m != null && s_sourceOf.TryGetValue(m, out Material source) && source != null) m.CopyPropertiesFromMaterial(source);
    }

    /// <summary>InstancedPiecesDrawLate: draw after the terrain and rocks.</summary>
    internal static bool DrawLateOn => BelriNiaPlugin.InstancedPiecesDrawLate != null && BelriNiaPlugin.InstancedPiecesDrawLate.Value;

    /// <summary>A copy of the material queued just after the opaque terrain and rocks (the game's own is not changed).</summary>
    internal static Material LateMaterial(Material m)
    {
        if (m == null) return null;
        int id = m.GetInstanceID();
        if (s_late.TryGetValue(id, out Material late) && late != null) return late;
        late = new Material(m) { name = m.name + " (EBM late)", renderQueue = Mathf.Max(m.renderQueue, 2000) + 50 };
        s_late[id] = late;
        if (s_sourceOf.TryGetValue(m, out Material source)) s_sourceOf[late] = source;
        return late;
    }
}
