using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace BelriNia.EasyBake
{
    // ------------------------------------------------------------------
    // Checks on a mesh before it is combined or drawn: the index format against the vertex
    // count, every index inside the vertex buffer, and finite vertex positions. A bad mesh is
    // counted and logged (the first one at Error, later ones at Debug). At --debug the same
    // scan also counts NaN-risk normals, tangents and degenerate transforms, report only.
    // A line with the counts is logged at most once a minute.
    // ------------------------------------------------------------------
    internal static class EbmMeshCheck
    {
        /// <summary>
        /// The scratch lists are shared by every check and cleared before each use. Calls must
        /// therefore not overlap, or one call's indices or positions overwrite another's.
        /// ScanNormals also reuses s_pos for normals.
        /// </summary>
        private static readonly List<int> s_idx = new List<int>(65536);
        private static readonly List<Vector3> s_pos = new List<Vector3>(65536);
        private static readonly List<Vector4> s_tan = new List<Vector4>(4096);
        /// <summary>
        /// s_bad numbers the Debug lines for bad meshes. s_said makes the Error line appear only
        /// once per process.
        /// </summary>
        private static int s_bad;
        private static bool s_said;

        // Counts over every check so far.
        internal static int Checked, Bad, Wide;
        private static int s_saidChecked;
        private static float s_sayAt;

        // Capacity the scratch lists are trimmed back to after a minute without use.
        private const int ScratchStart = 65536;
        private static float s_lastUseAt;
        private static int s_trims;

        // --debug counts of NaN-risk inputs: degenerate (zero length) or NaN / Inf normals, NaN / Inf
        // tangents, and degenerate transforms. Reported only; nothing is substituted.
        internal static int NormalsBad, TangentsBad, DegenerateMatrices;
        private static int s_degenNamed;

        internal static void TrimIdle(float now)
        {
            // && binds tighter than ||. The lists are trimmed only after 60 s without a check, and
            // only when at least one of them grew past ScratchStart.
            if (now - s_lastUseAt < 60f || s_idx.Capacity <= ScratchStart && s_pos.Capacity <= ScratchStart) return;
            s_idx.Clear(); s_pos.Clear();
            s_idx.Capacity = ScratchStart; s_pos.Capacity = ScratchStart;
            s_trims++;
        }

        // Managed memory held by the scratch lists.
        internal static long HeapBytes(out int trims)
        {
            trims = s_trims;
            // Each int takes 4 bytes and each Vector3 takes 12. At the start capacity of 65536
            // this is 262144 + 786432 = 1048576 bytes.
            return s_idx.Capacity * 4L + s_pos.Capacity * 12L;
        }

        private static void SayCounts()
        {
            // s_sayAt starts at 0, so the first call logs. After that a line needs both 60 s
            // elapsed and a new check since the last line.
            if (Time.unscaledTime < s_sayAt || Checked == s_saidChecked) return;
            s_sayAt = Time.unscaledTime + 60f; s_saidChecked = Checked;
            EasyBakeLog.InfoFirst("meshcheck-count", $"[MeshCheck] {Checked} baked mesh(es) checked so far: {Wide} with 32-bit indices, {Bad} bad (not drawn)"
                + (EasyBakeLog.DebugOn()
                    ? $"; NaN-risk scan (1.2.487, Debug): {NormalsBad} mesh(es) with bad normals, {TangentsBad} with bad tangents, {DegenerateMatrices} degenerate transform(s)"
                    : ""));
        }

        // --debug only: NaN / Inf / degenerate normals and tangents. Reported with a mesh name and
        // a sample so the cause can be sought on the mesh itself later.
        private static void ScanNormals(Mesh m, string where)
        {
            int bn = 0, firstN = -1; Vector3 offN = Vector3.zero;
            s_pos.Clear(); m.GetNormals(s_pos);
            for (int i = 0; i < s_pos.Count; i++)
            {
                Vector3 v = s_pos[i];
                // A NaN or Inf in any component makes the sum NaN or Inf, so one test covers all
                // three components. A finite sum large enough to overflow is flagged too.
                float d = v.x + v.y + v.z;
                // A squared length under 1e-12 means a normal shorter than 1e-6.
                if (float.IsNaN(d) || float.IsInfinity(d) || v.sqrMagnitude < 1e-12f)
                    if (bn++ == 0) { firstN = i; offN = v; }
            }
            int bt = 0, firstT = -1; Vector4 offT = Vector4.zero;
            s_tan.Clear(); m.GetTangents(s_tan);
            for (int i = 0; i < s_tan.Count; i++)
            {
                Vector4 v = s_tan[i];
                float d = v.x + v.y + v.z + v.w;
                if (float.IsNaN(d) || float.IsInfinity(d))
                    if (bt++ == 0) { firstT = i; offT = v; }
            }
            s_tan.Clear();
            // A mesh without normals or tangents yields empty lists and counts as clean here.
            if (bn == 0 && bt == 0) return;
            if (bn > 0) NormalsBad++;
            if (bt > 0) TangentsBad++;
            EasyBakeLog.Debug($"[MeshCheck] NaN-risk {where} '{m.name}': {bn} bad normal(s) (NaN / Inf / zero length)" +
                (bn > 0 ? $", first #{firstN} = ({offN.x}, {offN.y}, {offN.z})" : "") + "; " +
                $"{bt} bad tangent(s)" + (bt > 0 ? $", first #{firstT} = ({offT.x}, {offT.y}, {offT.z}, {offT.w})" : "") +
                "; still drawn (1.2.487: report only)");
        }

        // A transform is degenerate when an element is NaN / Inf or its determinant is ~0 (scale ~0
        // or flattened): its normals become NaN when drawn. All are counted, the first 5 named.
        private static bool Degenerate(Matrix4x4 m, out float det, out bool nan)
        {
            det = m.determinant; nan = false;
            // The loop stops at the first non-finite element.
            for (int i = 0; i < 16 && !nan; i++) { float v = m[i]; nan = float.IsNaN(v) || float.IsInfinity(v); }
            // A uniform scale of 0.0009 gives a determinant of about 7.3e-10, which is under 1e-9,
            // so the transform counts as degenerate.
            return nan || float.IsNaN(det) || Mathf.Abs(det) < 1e-9f;
        }
        private static void SayDegenerate(Matrix4x4 m, float det, bool nan, string where)
        {
            DegenerateMatrices++;
            // The counter rises before the cap, so the total covers unnamed transforms too.
            if (s_degenNamed >= 5) return; s_degenNamed++;
            // Column 3 of a TRS matrix is the translation, which places the transform in the
            // world.
            Vector3 t = m.GetColumn(3);
            EasyBakeLog.Debug($"[MeshCheck] NaN-risk transform ({where}) at ({t.x:0.0}, {t.y:0.0}, {t.z:0.0}): " +
                $"{(nan ? "a NaN / Inf element" : $"determinant {det:E2} (scale ~0 or flattened)")}; " +
                $"its normals become NaN when drawn (#{DegenerateMatrices}; first 5 named)");
        }

        // Zone keys and instance groups: named by kind, zone and object when degenerate.
        internal static void NoteMatrix(Matrix4x4 m, string kind, int zx, int zz, UnityEngine.Object what)
        {
            if (!Degenerate(m, out float det, out bool nan)) return;
            SayDegenerate(m, det, nan, $"{kind} {zx},{zz}, '{(what != null ? what.name : "?")}'");
        }

        // Instanced draws bind one prefab per matrix, so the instance is named by its prefab.
        // --debug only.
        internal static void NoteInstance(Matrix4x4 m, int prefabHash, string how)
        {
            // The debug test comes first so the matrix test and prefab lookup are skipped in
            // normal play.
            if (!EasyBakeLog.DebugOn()) return;
            if (!Degenerate(m, out float det, out bool nan)) return;
            // The prefab is looked up only for a degenerate matrix. Without a ZNetScene the raw
            // hash is shown instead.
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            SayDegenerate(m, det, nan, $"instanced {how}, '{(p != null ? p.name : "#" + prefabHash)}'");
        }

        // true: nothing wrong found, safe to combine.
        internal static bool Sane(Mesh m, string where)
        {
            // A null mesh passes without being counted.
            if (m == null) return true;
            Checked++;
            s_lastUseAt = Time.unscaledTime;
            string why = null;
            int n = m.vertexCount;
            bool w = m.indexFormat == IndexFormat.UInt32; if (w) Wide++;
            EasyBakeLog.Debug($"[MeshCheck] {where} '{m.name}': {n} vertices, {(w ? "32" : "16")}-bit indices, {m.subMeshCount} submesh(es)");
            SayCounts();
            // 16-bit indices can not address this many vertices.
            if (m.indexFormat == IndexFormat.UInt16 && n > 65535) why = $"16-bit indices with {n} vertices (indices wrap)";
            // A mesh that is not readable has no CPU-side data to scan. Only the index format test
            // applies to it.
            if (why == null && m.isReadable)
            {
                // Every index inside the vertex buffer.
                for (int sub = 0; sub < m.subMeshCount && why == null; sub++)
                {
                    s_idx.Clear();
                    // With the base vertex applied, each index is absolute and can be compared
                    // with the vertex count directly.
                    m.GetIndices(s_idx, sub, true); // with the submesh's base vertex applied
                    for (int i = 0; i < s_idx.Count; i++)
                        if ((uint)s_idx[i] >= (uint)n) { why = $"submesh {sub} index {i} = {s_idx[i]} past the {n} vertices"; break; }
                }
                // Every vertex position finite and within a sane range.
                if (why == null)
                {
                    s_pos.Clear(); m.GetVertices(s_pos);
                    for (int i = 0; i < s_pos.Count; i++)
                    {
                        Vector3 v = s_pos[i];
                        float d = v.x + v.y + v.z;
                        // A squared length over 1e12 means a vertex more than 1e6 units from the
                        // origin.
                        if (float.IsNaN(d) || float.IsInfinity(d) || v.sqrMagnitude > 1e12f) { why = $"vertex {i} at {v}"; break; }
                    }
                }
                // Normals are scanned only on meshes that passed. The scan is report only and
                // never makes a mesh bad.
                if (why == null && EasyBakeLog.DebugOn()) ScanNormals(m, where);
                // Clearing here drops the mesh data but keeps the capacity for the next check.
                s_idx.Clear(); s_pos.Clear();
            }
            if (why == null) return true;

            Bad++;
            s_bad++;
            if (!s_said)
            {
                // The first bad mesh is logged at Error, later ones at Debug.
                s_said = true;
                EasyBakeLog.Error($"[MeshCheck] BAD MESH at frame {Time.frameCount} ({where}, '{m.name}'): {why}. It is not drawn. Later bad meshes are logged at Debug.");
            }
            else EasyBakeLog.Debug($"[MeshCheck] bad mesh #{s_bad} ({where}, '{m.name}'): {why}");
            return false;
        }
    }
}
