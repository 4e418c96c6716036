using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
  /// <summary>
  /// What is still drawn with a given shader, and how many times, split by
  /// material and by the objects that own the renderers.
  /// </summary>
  internal static class ShaderUseCensus
  {
    internal static string Run(string shaderName)
    {
      var cam = Utils.GetMainCamera();
      // Without a camera, planes stays null and every in-view count stays 0.
      var planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;

      // Per material: two materials on one shader are two questions.
      var rows = new Dictionary<string, int[]>();
      // Which objects still wear each material.
      var owners = new Dictionary<string, Dictionary<string, int>>();
      var mats = new List<Material>(4);
      var uses = 0;
      // All renderers, not just MeshRenderer: a standing piece may be drawn
      // by a skinned or particle renderer.
      var all = UnityEngine.Object.FindObjectsByType<Renderer>(
        FindObjectsInactive.Exclude,
        FindObjectsSortMode.None);
      foreach (var r in all)
      {
        if (r == null || !r.enabled)
        {
          continue;
        }

        r.GetSharedMaterials(mats);
        // uses counts each renderer once, while rows count once per matching material slot. A
        // renderer with the shader in two slots adds 1 to uses and 2 across rows.
        var counted = false;
        foreach (var m in mats)
        {
          // Exact, case-sensitive match on the shader name.
          if (m == null || m.shader == null || m.shader.name != shaderName)
          {
            continue;
          }

          // The material, its queue and its keywords: keyword differences
          // are what would split one drawer away from another.
          var key = $"material '{m.name}' | queue {m.renderQueue} | keywords [{string.Join(" ", m.shaderKeywords)}]";
          if (!rows.TryGetValue(key, out var row))
          {
            rows[key] = row = new int[5];
            owners[key] = new Dictionary<string, int>();
          }

          // Slots 0-3 count the renderer kind, slot 4 those in the camera's
          // frustum.
          var kind = r is MeshRenderer ? 0 : r is SkinnedMeshRenderer ? 1 : r is ParticleSystemRenderer ? 2 : 3;
          ++row[kind];
          if (planes != null && GeometryUtility.TestPlanesAABB(planes, r.bounds))
          {
            ++row[4];
          }

          // The root's name: a wall piece, a furnace and a torch stand may
          // all share the shader, and which of them keeps it is what the
          // report should show.
          var root = Utils.GetPrefabName(r.transform.root.gameObject);
          owners[key].TryGetValue(root, out var prev);
          owners[key][root] = prev + 1;
          if (!counted)
          {
            ++uses;
            counted = true;
          }
        }
      }

      var sb = new StringBuilder();
      sb.Append($"[ShaderUse] '{shaderName}': {uses} enabled renderer(s) in {rows.Count} material(s)\n");
      var byUse = new List<KeyValuePair<string, int[]>>(rows);
      // Ordered by total renderers, highest first; the in-view slot 4 is left out of the sum.
      byUse.Sort((a, b) => (b.Value[0] + b.Value[1] + b.Value[2] + b.Value[3]).CompareTo(a.Value[0] + a.Value[1] + a.Value[2] + a.Value[3]));
      foreach (var kv in byUse)
      {
        var o = owners[kv.Key];
        var sorted = new List<KeyValuePair<string, int>>(o);
        sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
        var parts = new StringBuilder();
        // Only the five most frequent owners are listed.
        for (var i = 0; i < sorted.Count && i < 5; ++i)
        {
          parts.Append(i > 0 ? ", " : "").Append(sorted[i].Key).Append(' ').Append(sorted[i].Value);
        }

        sb.Append($"[ShaderUse] mesh {kv.Value[0]}, skinned {kv.Value[1]}, particle {kv.Value[2]}, other {kv.Value[3]} ({kv.Value[4]} in view): "
          + $"{kv.Key}; owners: {parts}\n");
      }

      return sb.ToString().TrimEnd('\n');
    }
  }
}
