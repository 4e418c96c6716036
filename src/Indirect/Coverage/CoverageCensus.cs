/*
 * Builds a one-off text report on how much of the scene near the main camera the indirect batches
 * draw. Run takes the ZDO-to-view table from ZoneTracker, keeps objects within the radius whose
 * kind is not None, and tallies their mesh renderers twice: once per object class and once per
 * shader of each material. AppendGroupShaders then adds per-shader totals for baked zone groups,
 * read through reflection. The live CoveredObject counters are appended last. The static buffers
 * and cached reflection fields are shared, so each call overwrites the buffers left by the
 * previous one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BelriNia.EasyBake.Indirect.Coverage;

// Gathered once on a request, not per frame per object. Walks the ZDOs near the camera, reads
// which renderers the batches took over, asks the batches about every renderer's material,
// and reports the counts by object class and by shader.
internal static class CoverageCensus
{
    /// <summary>
    /// One tally type serves both tables. Class rows fill Objects and UnderLod, while shader rows
    /// fill Accepted and never touch those two.
    /// </summary>
    private sealed class Row
    {
        public int Objects, Renderers, InView, UnderLod, Covered;
        public bool Accepted;
        public HashSet<Material> Materials = new HashSet<Material>();
    }

    /// <summary>
    /// These are filled on first successful lookup. If a lookup returns null, the field stays null
    /// and the lookup is retried on the next call.
    /// </summary>
    private static FieldInfo f_zones;
    private static FieldInfo f_bake;
    private static FieldInfo f_groups;

    /// <summary>
    /// Six entries because CalculateFrustumPlanes writes exactly six planes into the array it is
    /// given.
    /// </summary>
    private static readonly Plane[] s_planes = new Plane[6];
    /// <summary>
    /// Unity clears and refills these lists on each query, so one instance is reused for every
    /// object and renderer.
    /// </summary>
    private static readonly List<MeshRenderer> s_renderers = new List<MeshRenderer>(16);
    private static readonly List<Material> s_materials = new List<Material>(4);

    internal static string Run(float radius)
    {
        Dictionary<ZDO, ZNetView> scene = ZoneTracker.SceneInstances();
        Camera cam = Utils.GetMainCamera();
        if (scene == null || cam == null)
            return "[Coverage] no world or camera";

        GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
        Vector3 here = cam.transform.position;
        // Comparing squared distances avoids a square root: with radius 50 the limit is 2500, so
        // an object 60 m away (3600) is skipped.
        float radiusSq = radius * radius;

        Dictionary<CoverageRules.Kind, Row> byClass = new Dictionary<CoverageRules.Kind, Row>();
        Dictionary<string, Row> byShader = new Dictionary<string, Row>();
        Dictionary<string, int> leftBehind = new Dictionary<string, int>();
        // Counts objects whose CoveredObject carries a StickyReason; the header reports this as
        // handed back for good.
        int unknown = 0;

        foreach (KeyValuePair<ZDO, ZNetView> kv in scene)
        {
            ZNetView view = kv.Value;
            if (view == null || kv.Key == null)
                continue;
            Vector3 delta = view.transform.position - here;
            if (delta.sqrMagnitude > radiusSq)
                continue;

            // Objects of kind None are dropped before any counting, so they appear in neither
            // table nor in the refusal list.
            CoverageRules.Kind kind = CoverageRules.KindOf(view.gameObject);
            if (kind == CoverageRules.Kind.None)
                continue;

            // A refused object is still counted in its class row below. Refusal only adds to the
            // left-vanilla tally.
            CoverageRules.Verdict verdict = CoverageRules.For(kv.Key.GetPrefab(), view.gameObject);
            if (verdict.Refusal != null)
            {
                // For a new reason TryGetValue leaves n at 0, so the first occurrence stores 1.
                leftBehind.TryGetValue(verdict.Refusal, out int n);
                leftBehind[verdict.Refusal] = n + 1;
            }

            // A sticky object was handed back for good.
            CoveredObject covered = view.gameObject.GetComponent<CoveredObject>();
            if (covered != null && covered.StickyReason != null)
                unknown++;

            if (!byClass.TryGetValue(kind, out Row row))
                byClass[kind] = row = new Row();
            row.Objects++;

            // Passing false leaves out renderers on inactive GameObjects.
            view.gameObject.GetComponentsInChildren<MeshRenderer>(false, s_renderers);
            foreach (MeshRenderer r in s_renderers)
            {
                if (r == null)
                    continue;
                // A disabled renderer still counts when the covered object claims it, since
                // enabled = false is one of the two ways a handed-over renderer is hidden.
                if (!r.enabled && (covered == null || !covered.Covers(r)))
                    continue;
                bool handedOver = covered != null && covered.Covers(r);
                // The same exception applies for the other hiding mode, forceRenderingOff.
                if (r.forceRenderingOff && !handedOver)
                    continue;

                // 'in view' is the frustum test the camera would pass. A renderer under a LODGroup
                // still counts as a renderer; it is just counted separately as well.
                bool inView = GeometryUtility.TestPlanesAABB(s_planes, r.bounds);
                // GetComponentInParent also checks the renderer's own GameObject, so a LODGroup on
                // the same object counts.
                bool underLod = r.GetComponentInParent<LODGroup>() != null;
                row.Renderers++;
                if (inView)
                    row.InView++;
                if (underLod)
                    row.UnderLod++;
                if (handedOver)
                    row.Covered++;

                // Shared materials are read so the census does not create per-renderer material
                // instances.
                r.GetSharedMaterials(s_materials);
                foreach (Material m in s_materials)
                {
                    if (m == null)
                        continue;
                    // Materials without a shader are pooled under "?".
                    string shader = m.shader != null ? m.shader.name : "?";
                    if (!byShader.TryGetValue(shader, out Row srow))
                    {
                        byShader[shader] = srow = new Row();
                        // Accepts is evaluated only for the first material seen with a given
                        // shader name. Later materials on that shader, whatever their settings,
                        // share that answer in the variant column.
                        srow.Accepted = IndirectBatches.Accepts(m);
                    }
                    // This counts once per material slot. A renderer with two materials on the
                    // same shader adds 2, which is why the report says renderer-material(s).
                    srow.Renderers++;
                    if (inView)
                        srow.InView++;
                    if (handedOver)
                        srow.Covered++;
                    srow.Materials.Add(m);
                    // The sets remove duplicates, so a material shared by many renderers counts
                    // once as a distinct material.
                    row.Materials.Add(m);
                }
            }
        }

        StringBuilder sb = new StringBuilder();
        // The header reads CoveredObject's current static counters, not figures from the walk
        // above.
        sb.Append($"[Coverage] within {radius:0} m: indirect batches {(IndirectBatches.Active ? "ACTIVE" : "off")}; " +
                  $"handed over now: {CoveredObject.CoveredObjects} object(s), {CoveredObject.CoveredRenderers} renderer(s), " +
                  $"{CoveredObject.Handles} batch instance(s); {unknown} object(s) handed back for good; " +
                  $"hidden by {(CoveredObject.DisableMode ? "enabled = false" : "forceRenderingOff")} ({CoveredObject.DisabledNow} disabled now), " +
                  $"{CoveredObject.ContestedObjects} object(s) handed back because something drew a covered part\n");

        foreach (KeyValuePair<CoverageRules.Kind, Row> kv in byClass)
            sb.Append($"[Coverage] class {kv.Key}: {kv.Value.Objects} object(s), {kv.Value.Renderers} renderer(s) " +
                      $"({kv.Value.InView} in view, {kv.Value.UnderLod} under a LODGroup), " +
                      $"{kv.Value.Materials.Count} material(s), {kv.Value.Covered} drawn by the batches\n");

        List<KeyValuePair<string, Row>> shaders = new List<KeyValuePair<string, Row>>(byShader);
        // b is compared to a, so shaders with the most in-view renderers come first.
        shaders.Sort((a, b) => b.Value.InView.CompareTo(a.Value.InView));
        foreach (KeyValuePair<string, Row> kv in shaders)
            sb.Append($"[Coverage] shader {kv.Key}: {kv.Value.Renderers} renderer-material(s) ({kv.Value.InView} in view), " +
                      $"{kv.Value.Materials.Count} distinct material(s), variant {(kv.Value.Accepted ? "YES" : "no")}, " +
                      $"{kv.Value.Covered} drawn by the batches\n");

        // Baked groups are measured from the same camera position and squared radius as the scene
        // walk.
        AppendGroupShaders(sb, here, radiusSq);

        foreach (KeyValuePair<string, int> kv in leftBehind)
            sb.Append($"[Coverage] objects left vanilla: {kv.Value} x {kv.Key}\n");
        foreach (KeyValuePair<int, int> kv in CoveredObject.HandBacksByProperty)
            sb.Append($"[Coverage] handed back for good by a MaterialMan property: {kv.Value} object(s) x property id {kv.Key}\n");
        foreach (KeyValuePair<string, int> kv in CoveredObject.RendererRefusals)
            sb.Append($"[Coverage] renderer refusals since load: {kv.Value} x {kv.Key}\n");

        // Every appended line ends in a newline; the trim drops only the last one.
        return sb.ToString().TrimEnd('\n');
    }

    // Everything the zone baker put into groups within the radius, by shader, with how many
    // instances and parts each one carries. Turns its own failure into one line of report
    // rather than an exception.
    private static void AppendGroupShaders(StringBuilder sb, Vector3 here, float radiusSq)
    {
        try
        {
            if (f_zones == null)
                f_zones = typeof(ZoneTracker).GetField("_zones", BindingFlags.Instance | BindingFlags.Static |
                                                                   BindingFlags.Public | BindingFlags.NonPublic);
            // GetValue(null) only works for a static field, and the as-cast yields null for any
            // non-dictionary value, which gives the not-found line.
            IDictionary zones = f_zones?.GetValue(null) as IDictionary;
            if (zones == null)
            {
                sb.Append("[Coverage] baked groups: zone table not found\n");
                return;
            }

            Dictionary<string, int[]> rows = new Dictionary<string, int[]>();
            int groups = 0;
            foreach (object zd in zones.Values)
            {
                if (zd == null)
                    continue;
                // The field is resolved from the runtime type of the first non-null zone entry and
                // then reused for every later entry.
                if (f_bake == null)
                    f_bake = zd.GetType().GetField("Bake", BindingFlags.Instance | BindingFlags.Static |
                                                           BindingFlags.Public | BindingFlags.NonPublic);
                object bake = f_bake?.GetValue(zd);
                if (bake == null)
                    continue;
                if (f_groups == null)
                    f_groups = bake.GetType().GetField("InstanceGroups", BindingFlags.Instance | BindingFlags.Static |
                                                                         BindingFlags.Public | BindingFlags.NonPublic);
                // The as-cast yields null when the value is not exactly this list type, and that
                // zone is then skipped.
                List<ZoneInstanceGroup> list = f_groups?.GetValue(bake) as List<ZoneInstanceGroup>;
                if (list == null)
                    continue;
                foreach (ZoneInstanceGroup g in list)
                {
                    // Empty groups and groups without part definitions are skipped, so they are
                    // not counted in groups.
                    if (g == null || g.Count == 0 || g.Definition?.Parts == null)
                        continue;
                    // Only the bounds centre is tested, so a large group reaching into the radius
                    // with its centre outside is left out.
                    if ((g.WorldBounds.center - here).sqrMagnitude > radiusSq)
                        continue;
                    groups++;
                    // The set is per group. A group with Count 10 whose parts use shaders A, A and
                    // B yields A: 1 group, 10 instances, 2 parts and B: 1 group, 10 instances, 1
                    // part. The instance column therefore sums to more than the real total.
                    HashSet<string> shadersInGroup = new HashSet<string>();
                    foreach (InstancePart part in g.Definition.Parts)
                    {
                        Material m = part?.RenderParams.material;
                        string shader = m != null && m.shader != null ? m.shader.name : "?";
                        if (!rows.TryGetValue(shader, out int[] acc))
                            rows[shader] = acc = new int[3];   // groups, instances-of-distinct-groups, parts
                        acc[2]++;
                        if (shadersInGroup.Add(shader))
                        {
                            acc[0]++;             // a group is counted once per shader it renders
                            acc[1] += g.Count;    // its instances count for each of them
                        }
                    }
                }
            }

            sb.Append($"[Coverage] baked groups within the radius: {groups}\n");
            List<KeyValuePair<string, int[]>> sortedRows = new List<KeyValuePair<string, int[]>>(rows);
            // Rows are sorted by instance count, largest first.
            sortedRows.Sort((a, b) => b.Value[1].CompareTo(a.Value[1]));
            foreach (KeyValuePair<string, int[]> kv in sortedRows)
                sb.Append($"[Coverage] baked group shader {kv.Key}: {kv.Value[0]} group(s), {kv.Value[1]} instance(s), {kv.Value[2]} part(s)\n");
        }
        catch (Exception e)
        {
            // Any exception, including from reflection, ends the group section with its message in
            // the report.
            sb.Append($"[Coverage] baked groups: read failed ({e.Message})\n");
        }
    }
}
