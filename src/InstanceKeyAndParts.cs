using System;
using UnityEngine;

namespace BelriNia.EasyBake;

/// <summary>Identifies an instance group: a prefab and its wear look.</summary>
internal readonly struct InstanceKey : IEquatable<InstanceKey>
{
    public readonly int PrefabHash;
    public readonly WearLook Look;

    public InstanceKey(int prefabHash, WearLook look)
    {
        PrefabHash = prefabHash;
        Look = look;
    }

    public bool Equals(InstanceKey other) => PrefabHash == other.PrefabHash && Look == other.Look;

    public override bool Equals(object obj) => obj is InstanceKey other && Equals(other);

    /// <summary>
    /// 397 mixes the prefab hash before XOR with the look. Overflow wraps under the default
    /// unchecked arithmetic.
    /// </summary>
    public override int GetHashCode() => (PrefabHash * 397) ^ Look.GetHashCode();
}

/// <summary>A shared mesh of a definition, the near or far one.</summary>
internal sealed class LodPart
{
    public Mesh Mesh;
    public int SubMesh;
    public Matrix4x4 FromFirst;
    public RenderParams RenderParams;
    public Material SourceMaterial;
    public bool Last;
    public float Start;
    public float End;
    public Vector3 RefFirst;
    public float Size;
}
/// <summary>
/// One submesh of a source, drawn for all its instances. Holds its near and
/// far meshes and its LOD meshes, chosen per draw by screen size.
/// </summary>
internal sealed class InstancePart
{
    public Mesh NearMesh;
    public Mesh FarMesh;
    public Mesh[] LodMeshes;
    public float[] LodHeights;
    public float LodSize;
    public int SubMesh;
    public Matrix4x4 FromFirst;
    public RenderParams RenderParams;
    public Renderer SourceRenderer;
    public int SourceIndex;
    public Material SourceMaterial;

    /// <summary>
    /// The LOD mesh to draw at this distance and scale: the part's LOD size
    /// over its screen diameter, scaled by the global LOD bias, against the
    /// LOD thresholds. 0 when the part has no LOD data; -1: culled; otherwise
    /// an index into LodMeshes.
    /// </summary>
    internal int LodFor(float distance, float scale, float halfFovTan)
    {
        // No usable LOD data means index 0, the first or near mesh.
        if (LodMeshes == null || LodMeshes.Length == 0 || LodHeights == null || LodSize <= 0f)
            return 0;
        // Distance is floored at 0.01 to avoid dividing by zero at the camera. With LodSize 2,
        // scale 1, distance 10, halfFovTan 0.577 and bias 1, screen is 2 / 11.54 ≈ 0.173.
        var screen = LodSize * scale / (2f * Mathf.Max(distance, 0.01f) * halfFovTan)
                     * QualitySettings.lodBias;
        // Thresholds are expected in falling order, and the first one reached wins. With heights
        // {0.5, 0.2, 0.05}, 0.173 picks index 2, clamped to the last mesh.
        for (var i = 0; i < LodHeights.Length; i++)
            if (screen >= LodHeights[i])
                return Mathf.Min(i, LodMeshes.Length - 1);
        // Below every threshold, the part is culled when there are no more heights than meshes.
        // With extra heights, it keeps drawing the last mesh.
        return LodHeights.Length <= LodMeshes.Length ? -1 : LodMeshes.Length - 1;
    }

    // Next time FollowRenderer checks.
    private float _nextCheck;

    /// <summary>
    /// Point the instance at its source renderer's current material when that
    /// material changes under it. Checked about once a second per part.
    /// </summary>
    internal void FollowRenderer()
    {
        if (SourceRenderer == null) return;
        var now = Time.realtimeSinceStartup;
        // Real time, unaffected by timeScale. _nextCheck starts at 0, so the first call checks at
        // once.
        if (now < _nextCheck) return;
        _nextCheck = now + 1f;
        var mats = SourceRenderer.sharedMaterials;
        var cur = SourceIndex < mats.Length ? mats[SourceIndex] : null;
        // A missing slot or null material leaves the part on its old material.
        if (cur == null || ReferenceEquals(cur, SourceMaterial)) return;
        // Captured before the overwrite, for the log line.
        var from = SourceMaterial != null ? SourceMaterial.name : "null";
        SourceMaterial = cur;
        // RenderParams is a struct held in a field, so this writes the part's own copy in place.
        RenderParams.material = InstanceDefinition.InstancingMaterialPublic(cur);
        InstanceDefinition.AnnounceFollow();
        EasyBakeLog.Debug($"[Instancing] part of '{SourceRenderer.name}' follows a new material on its renderer: '{from}' -> '{cur.name}'");
    }
}
