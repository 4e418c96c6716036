// Stand-in for the engine's Mesh: keeps vertices, normals, tangents, colours, uv channels and each sub-mesh's
// indices; describes a plain interleaved layout (position, normal, tangent, colour, uvs as floats in stream 0)
// and hands out vertex and index GraphicsBuffers holding those bytes. Arrays are replaced on every write, so
// a shallow copy of a mesh is an independent mesh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        struct Sub { public int[] Indices; public int BaseVertex; public MeshTopology Topology; }

        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        Vector4[][] m_UV = new Vector4[8][];
        int[] m_UVDim = new int[8];
        Sub[] m_Subs = { new Sub { Indices = new int[0] } };
        Bounds m_Bounds;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        public bool isReadable { get; private set; } = true;
        public bool IsDynamic { get; private set; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;

        public Mesh() { }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored in this stub, so every attribute, uv channel and sub-mesh is
        /// dropped. In Unity, passing true keeps the vertex attribute layout for the data that is
        /// set next.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0];
            m_UV = new Vector4[8][]; m_UVDim = new int[8]; m_Subs = new[] { new Sub { Indices = new int[0] } }; m_Bounds = default;
        }
        public void MarkDynamic() => IsDynamic = true;
        /// <summary>
        /// In this stub only the isReadable flag changes, and every getter still returns the arrays
        /// afterwards. Unity frees the CPU copy when markNoLongerReadable is true, and it then
        /// refuses script reads of the vertex data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        /// <summary>
        /// This method has an empty body in this stub. Unity reorders the vertex and index data for
        /// GPU cache use, so vertex order can change there.
        /// </summary>
        public void Optimize() { }

        // ---- vertex data
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value == null ? new Color[0] : (Color[])value.Clone(); }
        public Color32[] colors32
        {
            get => m_Colors.Select(c => new Color32(B(c.r), B(c.g), B(c.b), B(c.a))).ToArray();
            set => m_Colors = value == null ? new Color[0] : value.Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray();
        }
        static byte B(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);
        public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
        Vector2[] UV2(int ch) => (m_UV[ch] ?? new Vector4[0]).Select(v => new Vector2(v.x, v.y)).ToArray();

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(List<Vector3> inVertices, int start, int length) => m_Vertices = inVertices.GetRange(start, length).ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        void SetUV(int ch, Vector4[] v, int dim)
        {
            var uv = (Vector4[][])m_UV.Clone(); var dims = (int[])m_UVDim.Clone();
            uv[ch] = v == null || v.Length == 0 ? null : v; dims[ch] = uv[ch] == null ? 0 : dim;
            m_UV = uv; m_UVDim = dims;
        }
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs?.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray(), 2);
        public void SetUVs(int channel, Vector3[] uvs) => SetUV(channel, uvs?.Select(v => new Vector4(v.x, v.y, v.z, 0f)).ToArray(), 3);
        public void SetUVs(int channel, Vector4[] uvs) => SetUV(channel, (Vector4[])uvs?.Clone(), 4);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs.ToArray());

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void GetTangents(List<Vector4> tangents) { tangents.Clear(); tangents.AddRange(m_Tangents); }
        public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(m_Colors); }
        public void GetColors(List<Color32> colors) { colors.Clear(); colors.AddRange(colors32); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange((m_UV[channel] ?? new Vector4[0]).Select(v => new Vector2(v.x, v.y))); }
        public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); uvs.AddRange((m_UV[channel] ?? new Vector4[0]).Select(v => new Vector3(v.x, v.y, v.z))); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); uvs.AddRange(m_UV[channel] ?? new Vector4[0]); }

        // ---- sub-meshes and indices
        public int subMeshCount
        {
            get => m_Subs.Length;
            set
            {
                var s = new Sub[Math.Max(0, value)];
                for (int i = 0; i < s.Length; i++) s[i] = i < m_Subs.Length ? m_Subs[i] : new Sub { Indices = new int[0] };
                m_Subs = s;
            }
        }
        Sub SubAt(int submesh)
        {
            if (submesh < 0 || submesh >= m_Subs.Length) throw new IndexOutOfRangeException("sub-mesh " + submesh + " out of range (" + m_Subs.Length + ")");
            return m_Subs[submesh];
        }

        public int[] triangles
        {
            get { var all = new List<int>(); for (int s = 0; s < m_Subs.Length; s++) if (m_Subs[s].Topology == MeshTopology.Triangles) all.AddRange(GetIndices(s)); return all.ToArray(); }
            set { m_Subs = new[] { new Sub { Indices = new int[0] } }; SetTriangles(value, 0); }
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // This stub does not check whether the indices lie inside the vertex range. Unity
            // rejects indices that reference out-of-bounds vertices and logs an error instead of
            // storing them.
            if (submesh >= m_Subs.Length) throw new IndexOutOfRangeException("sub-mesh " + submesh + " out of range (" + m_Subs.Length + ")");
            var s = (Sub[])m_Subs.Clone();
            s[submesh] = new Sub { Indices = (int[])(indices ?? new int[0]).Clone(), BaseVertex = baseVertex, Topology = topology };
            m_Subs = s;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public int[] GetIndices(int submesh) => GetIndices(submesh, true);
        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            var s = SubAt(submesh); var r = (int[])s.Indices.Clone();
            if (applyBaseVertex && s.BaseVertex != 0) for (int i = 0; i < r.Length; i++) r[i] += s.BaseVertex;
            return r;
        }
        public void GetIndices(List<int> indices, int submesh, bool applyBaseVertex = true) { indices.Clear(); indices.AddRange(GetIndices(submesh, applyBaseVertex)); }
        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);
        public int[] GetTriangles(int submesh, bool applyBaseVertex) => SubAt(submesh).Topology == MeshTopology.Triangles ? GetIndices(submesh, applyBaseVertex) : new int[0];
        public void GetTriangles(List<int> triangles, int submesh, bool applyBaseVertex = true) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh, applyBaseVertex)); }
        public MeshTopology GetTopology(int submesh) => SubAt(submesh).Topology;
        public uint GetIndexCount(int submesh) => (uint)SubAt(submesh).Indices.Length;
        public uint GetIndexStart(int submesh) { SubAt(submesh); uint n = 0; for (int i = 0; i < submesh; i++) n += (uint)m_Subs[i].Indices.Length; return n; }
        public uint GetBaseVertex(int submesh) => (uint)SubAt(submesh).BaseVertex;

        /// <summary>The sub-mesh's range in the one index buffer, with the vertex range and bounds it covers.</summary>
        public SubMeshDescriptor GetSubMesh(int index)
        {
            var s = SubAt(index);
            var d = new SubMeshDescriptor((int)GetIndexStart(index), s.Indices.Length, s.Topology) { baseVertex = s.BaseVertex };
            if (s.Indices.Length > 0)
            {
                int lo = int.MaxValue, hi = int.MinValue;
                foreach (int i in s.Indices) { lo = Math.Min(lo, i); hi = Math.Max(hi, i); }
                d.firstVertex = lo + s.BaseVertex; d.vertexCount = hi - lo + 1;
                d.bounds = BoundsOf(s.Indices.Select(i => i + s.BaseVertex));
            }
            return d;
        }
        int[] FlatIndices() { var all = new List<int>(); foreach (var s in m_Subs) all.AddRange(s.Indices); return all.ToArray(); }

        // ---- derived data
        Bounds BoundsOf(IEnumerable<int> vertexIndices)
        {
            bool any = false; Vector3 lo = default, hi = default;
            foreach (int i in vertexIndices)
            {
                if (i < 0 || i >= m_Vertices.Length) continue;
                var v = m_Vertices[i];
                if (!any) { lo = hi = v; any = true; }
                else { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            }
            return any ? new Bounds((lo + hi) * 0.5f, hi - lo) : default;
        }
        public void RecalculateBounds() => m_Bounds = BoundsOf(Enumerable.Range(0, m_Vertices.Length));
        /// <summary>
        /// The update flags are ignored in this stub, and the bounds are always recomputed from
        /// every vertex.
        /// </summary>
        public void RecalculateBounds(MeshUpdateFlags flags) => RecalculateBounds();
        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_Subs.Length; s++)
            {
                if (m_Subs[s].Topology != MeshTopology.Triangles) continue;
                var t = GetIndices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (Math.Max(a, Math.Max(b, c)) >= n.Length || Math.Min(a, Math.Min(b, c)) < 0) continue;
                    var f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0f ? n[i].normalized : Vector3.up;
            m_Normals = n;
        }

        // ---- vertex layout: stream 0, floats, in attribute order
        int Dimension(VertexAttribute a) => a switch
        {
            VertexAttribute.Position => m_Vertices.Length > 0 ? 3 : 0,
            VertexAttribute.Normal => m_Normals.Length > 0 ? 3 : 0,
            VertexAttribute.Tangent => m_Tangents.Length > 0 ? 4 : 0,
            VertexAttribute.Color => m_Colors.Length > 0 ? 4 : 0,
            >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord7 => m_UVDim[a - VertexAttribute.TexCoord0],
            _ => 0,
        };
        static readonly VertexAttribute[] s_Order = { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.Color,
            VertexAttribute.TexCoord0, VertexAttribute.TexCoord1, VertexAttribute.TexCoord2, VertexAttribute.TexCoord3,
            VertexAttribute.TexCoord4, VertexAttribute.TexCoord5, VertexAttribute.TexCoord6, VertexAttribute.TexCoord7 };

        public bool HasVertexAttribute(VertexAttribute attr) => Dimension(attr) > 0;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Dimension(attr);
        /// <summary>
        /// This stub always reports Float32, even after colours were set through colors32. Unity
        /// stores Color32 colours as four UNorm8 values.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            if (!HasVertexAttribute(attr)) return -1;
            int off = 0;
            foreach (var a in s_Order) { if (a == attr) return off; off += Dimension(a) * 4; }
            return -1;
        }
        public int GetVertexBufferStride(int stream) => stream == 0 ? s_Order.Sum(a => Dimension(a) * 4) : 0;
        public int vertexBufferCount => 1;

        /// <summary>The interleaved vertex bytes of stream 0 in a new buffer (the caller releases it).</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || m_Vertices.Length == 0) return null;
            int stride = GetVertexBufferStride(0), n = m_Vertices.Length;
            var f = new float[n * stride / 4];
            int at = 0;
            for (int v = 0; v < n; v++)
                foreach (var a in s_Order)
                {
                    int dim = Dimension(a);
                    if (dim == 0) continue;
                    Vector4 x = a switch
                    {
                        VertexAttribute.Position => (Vector4)m_Vertices[v],
                        VertexAttribute.Normal => v < m_Normals.Length ? (Vector4)m_Normals[v] : default,
                        VertexAttribute.Tangent => v < m_Tangents.Length ? m_Tangents[v] : default,
                        VertexAttribute.Color => v < m_Colors.Length ? new Vector4(m_Colors[v].r, m_Colors[v].g, m_Colors[v].b, m_Colors[v].a) : default,
                        _ => v < m_UV[a - VertexAttribute.TexCoord0].Length ? m_UV[a - VertexAttribute.TexCoord0][v] : default,
                    };
                    for (int k = 0; k < dim; k++) f[at++] = x[k];
                }
            return new GraphicsBuffer(vertexBufferTarget, stride, MemoryMarshal.AsBytes(f.AsSpan()).ToArray());
        }
        /// <summary>All sub-meshes' indices (without base vertex) as 16- or 32-bit values in a new buffer.</summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            var flat = FlatIndices();
            if (flat.Length == 0) return null;
            byte[] b = indexFormat == IndexFormat.UInt16
                ? MemoryMarshal.AsBytes(flat.Select(i => (ushort)i).ToArray().AsSpan()).ToArray()
                : MemoryMarshal.AsBytes(flat.AsSpan()).ToArray();
            return new GraphicsBuffer(indexBufferTarget, indexFormat == IndexFormat.UInt16 ? 2 : 4, b);
        }
    }
}
