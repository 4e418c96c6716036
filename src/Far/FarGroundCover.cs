/*
 * answers whether a zone's center lies under ground that is drawn, trying enabled near heightmaps
 * first, then FarTerrainTiles, then distant heightmaps the camera is far enough from to show.
 * Covered calls Refresh, which rebuilds the cached rectangles and camera position from Heightmap's
 * list at most every quarter second, so many zone checks share one snapshot. Held counts the zones
 * refused.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelriNia.EasyBake.Far;

// one gate for every far-ground prefab: a zone prefab is made or shown only where some far
// ground covers the ground. With the gate off, every zone counts as covered.

internal static class FarGroundCover
{
    /// <summary>
    /// bound once to Heightmap's static s_heightmaps field, so each Refresh reads the live list.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<Heightmap>> s_maps =
        AccessTools.StaticFieldRefAccess<List<Heightmap>>(AccessTools.Field(typeof(Heightmap), "s_heightmaps"));
    private static readonly AccessTools.FieldRef<Heightmap, Mesh> s_mesh = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");
    private static readonly AccessTools.FieldRef<Heightmap, MeshRenderer> s_renderer = AccessTools.FieldRefAccess<Heightmap, MeshRenderer>("m_meshRenderer");
    private static readonly int s_hideId = Shader.PropertyToID("_LodHideDistance");
    private static readonly MaterialPropertyBlock s_mpb = new MaterialPropertyBlock();

    // the near grids in world space, with the box around all of them
    private struct Near { public float MinX, MaxX, MinZ, MaxZ; }
    private static readonly List<Near> s_near = new List<Near>(256);
    /// <summary>
    /// bounds start inverted so the first near grid sets both ends; with no near grids every bounds
    /// test fails.
    /// </summary>
    private static float s_nearMinX = float.MaxValue, s_nearMaxX = float.MinValue;
    private static float s_nearMinZ = float.MaxValue, s_nearMaxZ = float.MinValue;

    // the far grids, each with the distance past which it draws
    private struct Region { public float MinX, MaxX, MinZ, MaxZ, Hide; }
    private static readonly List<Region> s_regions = new List<Region>(16);
    private static Vector3 s_cam;
    private static float s_nextRefresh;

    /// <summary>
    /// with the setting not bound yet, the gate counts as on.
    /// </summary>
    internal static bool On => BelriNiaPlugin.FarNeedsGround == null || BelriNiaPlugin.FarNeedsGround.Value;

    private static void Refresh()
    {
        float now = Time.unscaledTime;
        if (now < s_nextRefresh) return;
        // calls within 0.25 seconds reuse the last snapshot, so a grid shown or hidden since then
        // is seen late.
        s_nextRefresh = now + 0.25f;
        s_regions.Clear();
        s_near.Clear();
        s_nearMinX = s_nearMinZ = float.MaxValue;
        s_nearMaxX = s_nearMaxZ = float.MinValue;
        Camera cam = Utils.GetMainCamera();
        // with no camera, distances are measured from the world origin.
        s_cam = cam == null ? Vector3.zero : cam.transform.position;
        var maps = s_maps();
        if (maps is null) return;
        for (int i = 0; i < maps.Count; i++)
        {
            Heightmap hm = maps[i];
            if (hm == null) continue;
            Mesh mesh = s_mesh(hm);
            MeshRenderer mr = s_renderer(hm);
            // empty meshes, disabled renderers and inactive objects draw nothing, so they cover
            // nothing.
            if (mesh == null || mesh.vertexCount == 0 || mr == null || !mr.enabled ||
                !hm.gameObject.activeInHierarchy)
                continue;
            Vector3 pos = hm.transform.position;
            // e.g. width 32 and scale 2 give half 32, so a grid at x=100 spans 68 to 132.
            float half = hm.m_width * hm.m_scale * 0.5f;
            float mnX = pos.x - half, mxX = pos.x + half, mnZ = pos.z - half, mxZ = pos.z + half;
            if (!hm.IsDistantLod)
            {
                s_near.Add(new Near { MinX = mnX, MaxX = mxX, MinZ = mnZ, MaxZ = mxZ });
                if (mnX < s_nearMinX) s_nearMinX = mnX;
                if (mxX > s_nearMaxX) s_nearMaxX = mxX;
                if (mnZ < s_nearMinZ) s_nearMinZ = mnZ;
                if (mxZ > s_nearMaxZ) s_nearMaxZ = mxZ;
                continue;
            }
            // the hide distance comes from the renderer's property block, not its material.
            mr.GetPropertyBlock(s_mpb);
            float hide = s_mpb.GetFloat(s_hideId);
            s_regions.Add(new Region { MinX = mnX, MaxX = mxX, MinZ = mnZ, MaxZ = mxZ, Hide = hide });
        }
    }

    // whether a zone's prefab is made and shown at all
    internal static bool Covered(Vector2s zone)
    {
        if (!On) return true;
        Refresh();
        // zones are 64 units wide; zone (2,-1) has center (160,-32).
        float wx = zone.x * 64f + 32f;
        float wz = zone.y * 64f + 32f;
        // the box around all near grids skips the per-grid scan when the point is outside them
        // all.
        if (wx >= s_nearMinX && wx <= s_nearMaxX && wz >= s_nearMinZ && wz <= s_nearMaxZ)
            for (int j = 0; j < s_near.Count; j++)
            {
                var r = s_near[j];
                if (wx >= r.MinX && wx <= r.MaxX && wz >= r.MinZ && wz <= r.MaxZ) return true;
            }
        if (FarTerrainTiles.CoversPoint(wx, wz)) return true;
        // distance is on the ground plane only; height is ignored.
        float dx = wx - s_cam.x, dz = wz - s_cam.z;
        float d = Mathf.Sqrt(dx * dx + dz * dz);
        for (int i = 0; i < s_regions.Count; i++)
        {
            var r = s_regions[i];
            // a far grid covers only while the camera is beyond its hide distance; edges count as
            // inside.
            if (wx >= r.MinX && wx <= r.MaxX && wz >= r.MinZ && wz <= r.MaxZ && d > r.Hide)
                return true;
        }
        // counts every refusal and is never reset here.
        Held++;
        return false;
    }

    internal static int Held;
}
