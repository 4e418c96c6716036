using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake
{
  /// <summary>
  /// Diagnostic: reports, for MineRock5 rocks near the camera, the current LOD selection and the
  /// triangle cost of each LOD. Read-only.
  /// </summary>
  static class RockReport
  {
    private static FieldInfo s_hitAreas;       // MineRock5.m_hitAreas
    private static FieldInfo s_meshFilter;     // MineRock5.m_meshFilter
    private static FieldInfo s_health;         // MineRock5.m_health (rock-level)
    private static FieldInfo s_areaHealth;     // MineRock5.HitArea.m_health

    internal static string Run(float radius)
    {
      var camera = Utils.GetMainCamera();
      if (camera == null)
        return "ebm_rocks: no camera";
      // The lookups run once and are cached, but while m_hitAreas stays unresolved they are
      // retried on every call.
      if (s_hitAreas == null)
      {
        s_hitAreas = typeof(MineRock5).GetField("m_hitAreas", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        s_meshFilter = typeof(MineRock5).GetField("m_meshFilter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        s_health = typeof(MineRock5).GetField("m_health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var hitArea = typeof(MineRock5).GetNestedType("HitArea", BindingFlags.NonPublic | BindingFlags.Public);
        s_areaHealth = hitArea?.GetField("m_health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      }

      var camPos = camera.transform.position;
      // The screen-coverage divisor is tan of half the vertical field of view.
      var lodFov = camera.fieldOfView * 0.5f;
      var tanHalfFov = Mathf.Tan(lodFov * Mathf.Deg2Rad);

      var sb = new StringBuilder();
      // Totals per rock type: how many rocks, how many intact, the triangle cost of the LOD they
      // render now, and the cost had they all been at their last LOD.
      var tally = new Dictionary<string, int[]>(); // [rocks, rocksIntact, trisNow, trisLastLod]
      int rocks = 0;
      // With no sort, the listing order can differ from run to run.
      var all = UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None);
      foreach (var rock in all)
      {
        if (rock == null)
          continue;
        var distance = Vector3.Distance(camPos, rock.transform.position);
        if (distance > radius)
          continue;
        rocks++;

        var prefab = Utils.GetPrefabName(rock.gameObject);

        var intact = true;
        var hitAreas = 0;
        try
        {
          var areaHealth = s_health != null ? (float)s_health.GetValue(rock) : 0f;
          if (s_hitAreas?.GetValue(rock) is IList hits)
            foreach (var hit in hits)
            {
              hitAreas++;
              // A piece below the rock's own health means the rock has taken damage.
              if (s_areaHealth != null && (float)s_areaHealth.GetValue(hit) < areaHealth)
                intact = false;
            }
        }
        catch { intact = false; }

        var lodGroup = rock.GetComponentInChildren<LODGroup>();
        var lods = lodGroup != null ? lodGroup.GetLODs() : Array.Empty<LOD>();
        // Screen coverage: the group's size scaled by the largest absolute axis of its scale, over
        // 2 * distance * tan(fov/2), times the LOD bias. The first LOD whose transition height it
        // reaches is the one drawn; past the last one the rock is culled.
        float screen = 0f;
        var selected = 0;
        if (lodGroup != null)
        {
          var scale = lodGroup.transform.lossyScale;
          // For example, size 4 at scale 1, 20 m away, with a 60° fov (tan 30° ≈ 0.577) and bias 1
          // gives 4 / (2 * 20 * 0.577) ≈ 0.173.
          screen = lodGroup.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))) /
                   (2f * Mathf.Max(0.01f, distance) * tanHalfFov) * QualitySettings.lodBias;
          // This starts at one past the last LOD, so if no threshold is reached the rock counts as
          // culled.
          selected = lods.Length;
          for (var i = 0; i < lods.Length; i++)
            if (screen >= lods[i].screenRelativeTransitionHeight)
            {
              selected = i;
              break;
            }
        }

        // Triangles per LOD level: every renderer attached to the level, whatever its mesh.
        var tris = new int[lods.Length];
        var shadows = "?";
        for (var lod = 0; lod < lods.Length; lod++)
          foreach (var renderer in lods[lod].renderers)
          {
            if (renderer == null)
              continue;
            // The shadow mode comes only from the first non-null renderer of LOD 0.
            if (lod == 0 && shadows == "?")
              shadows = renderer.shadowCastingMode.ToString();
            var mesh = renderer.GetComponent<MeshFilter>();
            if (mesh != null && mesh.sharedMesh != null)
              tris[lod] += Tris(mesh.sharedMesh);
          }

        // Whether the rock's own mesh filter holds a per-rock mesh.
        var rockMesh = false;
        try
        {
          var filter = s_meshFilter?.GetValue(rock) as MeshFilter;
          rockMesh = filter != null && filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("___MineRock5", StringComparison.Ordinal);
        }
        catch { }

        var nowCost = selected < lods.Length ? tris[selected] : 0; // 0 when culled
        // A rock without an LODGroup adds 0 to both the current and the last-LOD cost.
        var floor = lods.Length > 0 ? tris[lods.Length - 1] : 0;
        // Rocks of the same prefab name share one tally row.
        if (!tally.TryGetValue(prefab, out var row))
          tally[prefab] = row = new int[4];
        row[0]++;
        if (intact)
          row[1]++;
        row[2] += nowCost;
        row[3] += floor;
        var transitions = new string[lods.Length];
        for (var i = 0; i < lods.Length; i++)
          transitions[i] = lods[i].screenRelativeTransitionHeight.ToString("0.000");
        sb.Append($"[Rocks] {prefab} at {distance:0} m: {(intact ? "intact" : "damaged")} ({hitAreas} areas), LOD {(selected < lods.Length ? selected.ToString() : "culled")}/{lods.Length}, screen {screen:0.000} vs [{string.Join(", ", transitions)}], tris per LOD [{string.Join(", ", Array.ConvertAll(tris, t => t.ToString()))}], shadows {shadows}, per-rock mesh {rockMesh}\n");
      }

      // The header goes in front last, because the rock count is known only after the loop.
      sb.Insert(0, $"[Rocks] {rocks} MineRock5 within {radius:0} m of the camera (lodBias {QualitySettings.lodBias:0.##}, fov {camera.fieldOfView:0})\n");
      foreach (var kv in tally)
        sb.Append($"[Rocks] summary {kv.Key}: {kv.Value[0]} rock(s), {kv.Value[1]} intact; tris drawn now {kv.Value[2]}, if all at their last LOD {kv.Value[3]}\n");
      sb.Append(IntactRockLod.Summary()).Append('\n');

      // This drops the newline left after the last appended line.
      return sb.ToString().TrimEnd('\n');
    }

    private static int Tris(Mesh m)
    {
      var n = 0;
      for (var s = 0; s < m.subMeshCount; s++)
        n += (int)(m.GetIndexCount(s) / 3);
      return n;
    }
  }
}
