// Stand-in for the engine's renderer components: they keep materials, flags and a property block; bounds come
// from the mesh and the transform. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers store materials, flags and a copied property block but draw nothing; materials
    /// swaps in per-renderer copies on first use, and bounds maps the local box, set directly or
    /// taken from BoundsMesh, through the transform's eight corners into a world box.
    /// MeshFilter.mesh likewise copies its mesh once.
    /// </summary>
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Instanced;
        PropertyBag m_Block;
        Bounds m_LocalBounds;
        bool m_HasLocalBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public Transform probeAnchor { get; set; }
        /// <summary>Set by the host for renderers it treats as statically batched.</summary>
        public bool isPartOfStaticBatch { get; set; }
        /// <summary>No cameras cull here: a renderer is visible while enabled on an active object.</summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; m_Instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); m_Instanced = false; } }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        /// <summary>The renderer's own copies of its materials (made on first use, as the engine does).</summary>
        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    var own = new Material[m_Materials.Length];
                    for (int i = 0; i < own.Length; i++) own[i] = m_Materials[i] == null ? null : new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    m_Materials = own; m_Instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; m_Instanced = true; }
        }
        public Material material { get { var m = materials; return m.Length > 0 ? m[0] : null; } set { sharedMaterial = value; m_Instanced = true; } }

        public bool HasPropertyBlock() => m_Block != null && m_Block.Values.Count > 0;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block = new PropertyBag();
            foreach (var kv in properties.m_Props.Values) m_Block.Values[kv.Key] = kv.Value;
        }
        /// <summary>
        /// The index is ignored, so the block covers every material, unlike Unity, which keeps one
        /// block per index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) foreach (var kv in m_Block.Values) dest.m_Props.Values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        /// <summary>The mesh whose bounds the renderer uses.</summary>
        internal virtual Mesh BoundsMesh => gameObject != null && gameObject.TryGetComponent(out MeshFilter f) ? f.sharedMesh : null;
        public Bounds localBounds
        {
            get { if (m_HasLocalBounds) return m_LocalBounds; var m = BoundsMesh; return m != null ? m.bounds : default; }
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }
        public void ResetLocalBounds() => m_HasLocalBounds = false;
        /// <summary>World axis-aligned box around the local bounds as placed by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                Bounds w = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return w;
            }
            set { localBounds = new Bounds(transform.InverseTransformPoint(value.center), value.size); }
        }

        internal override void OnAttached()
        {
            // a clone gets its own property block
            if (m_Block != null) { var b = new PropertyBag(); foreach (var kv in m_Block.Values) b.Values[kv.Key] = kv.Value; m_Block = b; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
        /// <summary>
        /// Copies the shared mesh unchanged; Unity's BakeMesh writes the posed, skinned shape.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetIndices(sharedMesh.GetIndices(s), sharedMesh.GetTopology(s), s);
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Own;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Own = false; } }
        /// <summary>The filter's own copy of its mesh (made on first use, as the engine does).</summary>
        public Mesh mesh
        {
            get { if (!m_Own && m_Mesh != null) { m_Mesh = Object.Instantiate(m_Mesh); m_Own = true; } return m_Mesh; }
            set { m_Mesh = value; m_Own = true; }
        }
    }
}
