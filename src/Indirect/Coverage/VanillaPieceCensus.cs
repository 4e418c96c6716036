/*
 * Reports, per prefab, how many mesh renderers the build pieces within a radius of the main camera
 * still have enabled, and which traits might keep them live. Run walks the scene's tracked
 * instances, drops those outside the sphere or without a Piece component, and groups the rest by
 * prefab name into Row records. Each enabled renderer adds to the counts and to a frustum test
 * against the camera as it stands. The first drawn object of each prefab also leaves a
 * per-renderer dump. Rows are then sorted by renderers in view and written as text. The static
 * lists are refilled by each call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
  /// <summary>
  /// Lists, per prefab, the renderers that build pieces near the camera
  /// still draw once the bake has run, and what each piece has that may
  /// keep it live: an animator, particles, a light, a LOD group, a
  /// rigidbody, or more than one material.
  /// </summary>
  internal static class VanillaPieceCensus
  {
    /// <summary>
    /// Resolved by assembly-qualified name at runtime; if the lookup yields null, every row's
    /// animator flag stays false.
    /// </summary>
    private static readonly Type s_animatorType =
      Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");

    /// <summary>
    /// Filled in place by CalculateFrustumPlanes on each run, so no plane array is allocated per
    /// call.
    /// </summary>
    private static readonly Plane[] s_planes = new Plane[6];

    private static readonly List<MeshRenderer> s_renderers = new List<MeshRenderer>(16);

    private static readonly List<Material> s_materials = new List<Material>(4);

    internal static string Run(float radius)
    {
      var zdos = ZoneTracker.SceneInstances();
      var cam = Utils.GetMainCamera();
      if (zdos == null || cam == null)
      {
        return "[VanillaPieces] no world or camera";
      }

      // A frustum test against the camera as it stands now, so "in view"
      // means what is costing right now.
      GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
      var at = cam.transform.position;
      // Compared against sqrMagnitude to skip a square root: a radius of 50 gives 2500, so a piece
      // 40 m away (1600) is kept.
      var r2 = radius * radius;

      var rows = new Dictionary<string, Row>();
      var live = 0;
      var drawn = 0;
      var renderers = 0;
      var inView = 0;
      foreach (var kv in zdos)
      {
        var view = kv.Value;
        if (view == null || kv.Key == null)
        {
          continue;
        }

        var go = view.gameObject;
        if ((go.transform.position - at).sqrMagnitude > r2)
        {
          continue;
        }

        if (go.GetComponent<Piece>() == null)
        {
          continue;
        }

        // Counts every piece in the radius, even one with nothing drawn; drawn only counts pieces
        // with at least one enabled renderer.
        ++live;
        // false leaves out renderers under inactive objects; the shared list is cleared and
        // refilled for each piece.
        go.GetComponentsInChildren<MeshRenderer>(false, s_renderers);
        Row row = null;
        foreach (MeshRenderer renderer in s_renderers)
        {
          // Counting a renderer that is off would promise a saving that
          // never comes.
          if (renderer == null || !renderer.enabled || renderer.forceRenderingOff)
          {
            continue;
          }

          // The row lookup waits for the first enabled renderer, so a piece with nothing drawn
          // creates no row and adds nothing to Objects.
          if (row == null)
          {
            var name = Utils.GetPrefabName(go);
            if (!rows.TryGetValue(name, out row))
            {
              rows[name] = row = new Row
              {
                Animator = s_animatorType != null && go.GetComponentInChildren(s_animatorType, true) != null,
                Particles = go.GetComponentInChildren<ParticleSystem>(true) != null,
                Lights = go.GetComponentInChildren<Light>(true) != null,
                Lod = go.GetComponentInChildren<LODGroup>(true) != null,
                Rigidbody = go.GetComponentInChildren<Rigidbody>(true) != null,
              };
            }

            ++row.Objects;
            ++drawn;
            var covered = go.GetComponent<CoveredObject>();
            // Suppressed visuals are checked first, so a piece carrying both components counts
            // only as baked; each drawn object lands in exactly one of the three counters.
            if (go.GetComponent<EasyBakeSuppressedVisuals>() != null)
            {
              ++row.BakedByEbm;
            }
            else if (covered != null)
            {
              ++row.Covered;
            }
            else
            {
              ++row.Plain;
            }

            // One example per prefab: the first object's renderers, and
            // whether its covering component covers each of them.
            if (row.Dump == null)
            {
              var sb = new StringBuilder();
              // Only for the object that is dumped, so the full walk is
              // paid once per prefab rather than per object.
              go.GetComponentsInChildren<MeshRenderer>(true, s_all);
              foreach (MeshRenderer part in s_all)
              {
                // Once the text passes 700 characters the remaining parts are skipped, bounding
                // the dump to about that length plus one entry.
                if (part == null || sb.Length > 700)
                {
                  continue;
                }

                var sm = part.sharedMaterial;
                sb.Append(sb.Length > 0 ? "; " : "")
                  .Append(CoverageRules.PathOf(go.transform, part.transform))
                  .Append(" [")
                  .Append(sm != null && sm.shader != null ? sm.shader.name : "?")
                  .Append(part.gameObject.activeInHierarchy ? ", active" : ", inactive")
                  .Append(part.enabled ? ", enabled" : ", off")
                  .Append(part.forceRenderingOff ? ", forceOff" : "")
                  .Append(covered != null && covered.Covers(part) ? ", covered" : "")
                  .Append("]");
              }

              row.Dump = sb.Length > 0 ? sb.ToString() : "(no mesh renderers)";
            }
          }

          ++row.Renderers;
          ++renderers;
          if (GeometryUtility.TestPlanesAABB(s_planes, renderer.bounds))
          {
            ++row.InView;
            ++inView;
          }

          renderer.GetSharedMaterials(s_materials);
          if (s_materials.Count > 1)
          {
            row.MultiMat = true;
          }

          foreach (Material mat in s_materials)
          {
            // The set removes repeats, and the check before each add keeps it at four distinct
            // names at most; which four depends on the order in which renderers are met.
            if (mat == null || row.Shaders.Count >= 4)
            {
              continue;
            }

            row.Shaders.Add(mat.shader != null ? mat.shader.name : "?");
          }
        }
      }

      var sorted = new List<KeyValuePair<string, Row>>(rows);
      // Descending by InView; List.Sort is not stable, so rows with equal counts can come out in
      // any order.
      sorted.Sort(
        (a, b) => b.Value.InView.CompareTo(a.Value.InView));

      var sb2 = new StringBuilder();
      sb2.Append($"[VanillaPieces] within {radius:0} m: {live} live piece(s), "
        + $"{drawn} still drawn by Unity ({renderers} renderer(s), {inView} in view) in "
        + $"{rows.Count} prefab(s); top by renderers in view:\n");
      var n = 0;
      foreach (var kv in sorted)
      {
        // Post-increment makes n run from 1 to 40 for the rows printed, so the n <= 12 check below
        // gives dumps only to the first twelve.
        if (n++ >= 40)
        {
          break;
        }

        var r = kv.Value;
        var why = new StringBuilder();
        if (r.Animator)
        {
          why.Append(" animator");
        }

        if (r.Particles)
        {
          why.Append(" particles");
        }

        if (r.Lights)
        {
          why.Append(" light");
        }

        if (r.Lod)
        {
          why.Append(" LODGroup");
        }

        if (r.Rigidbody)
        {
          why.Append(" rigidbody");
        }

        if (r.MultiMat)
        {
          why.Append(" several-materials");
        }

        sb2.Append($"[VanillaPieces] {kv.Key}: {r.Objects} object(s), {r.Renderers} renderer(s), "
          + $"{r.InView} in view; shaders {string.Join(", ", r.Shaders)}; "
          + $"has:{(why.Length > 0 ? why.ToString() : " nothing special")}; "
          + $"objects: baked by EBM (bake left these renderers live) {r.BakedByEbm}, "
          + $"covered (parts kept live) {r.Covered}, "
          + $"neither {r.Plain}\n");
        if (n <= 12 && r.Dump != null)
        {
          sb2.Append($"[VanillaPieces]   {kv.Key} renderers (first object): {r.Dump}\n");
        }
      }

      // Drops the trailing newline left by the last appended line.
      return sb2.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Counts add up over every drawn object of a prefab, while the trait flags come only from the
    /// first such object seen.
    /// </summary>
    private sealed class Row
    {
      public int Objects;
      public int Renderers;
      public int InView;
      public bool Animator;
      public bool Particles;
      public bool Lights;
      public bool Lod;
      public bool Rigidbody;
      public bool MultiMat;
      public int BakedByEbm;
      public int Covered;
      public int Plain;
      public string Dump;
      public readonly HashSet<string> Shaders = new HashSet<string>();
    }

    /// <summary>
    /// Kept apart from s_renderers because the dump is built inside the loop over that list, and
    /// refilling it there would change the list being iterated.
    /// </summary>
    private static readonly List<MeshRenderer> s_all = new List<MeshRenderer>(16);
  }
}
