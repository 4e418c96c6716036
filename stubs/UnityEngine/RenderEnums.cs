// Stand-in for the engine's rendering enums and small value types (UnityEngine.Rendering,
// UnityEngine.Experimental.Rendering and the render enums of UnityEngine), shaped by the plug-in's callers.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum LightEvent { BeforeShadowMap, AfterShadowMap, BeforeScreenspaceMask, AfterScreenspaceMask, BeforeShadowMapPass, AfterShadowMapPass }
    [Flags]
    public enum ShadowMapPass
    {
        PointlightPositiveX = 1, PointlightNegativeX = 2, PointlightPositiveY = 4, PointlightNegativeY = 8, PointlightPositiveZ = 16, PointlightNegativeZ = 32,
        DirectionalCascade0 = 64, DirectionalCascade1 = 128, DirectionalCascade2 = 256, DirectionalCascade3 = 512, Spotlight = 1024,
        Pointlight = 63, Directional = 960, All = 2047
    }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, OpenGLCore, Vulkan, Metal }
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    public enum CullMode { Off, Front, Back }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5, GBuffer0 = 10, MotionVectors = 20 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    /// <summary>Names a render target: a built-in one, a shader property id or a texture.</summary>
    public struct RenderTargetIdentifier
    {
        public BuiltinRenderTextureType Type; public int NameID; public Texture Texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Type = type; NameID = -1; Texture = null; }
        public RenderTargetIdentifier(int nameID) { Type = BuiltinRenderTextureType.None; NameID = nameID; Texture = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { Type = BuiltinRenderTextureType.None; NameID = -1; Texture = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>One sub-mesh: its index range, base vertex, topology, vertex range and bounds.</summary>
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = firstVertex = vertexCount = 0; bounds = default; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        /// <summary>
        /// The members are numbered one after another from None, so their numeric values do not
        /// match Unity's GraphicsFormat. Casting to or from int gives different formats than in
        /// Unity.
        /// </summary>
        None = 0, R8_UNorm, R8G8B8A8_UNorm, R8G8B8A8_SRGB, B8G8R8A8_UNorm, B8G8R8A8_SRGB, R16_SFloat, R16G16_SFloat, R16G16B16A16_SFloat,
        R32_SFloat, R32G32_SFloat, R32G32B32A32_SFloat, D32_SFloat, RGBA_DXT1_UNorm, RGBA_DXT1_SRGB, RGBA_DXT5_UNorm, RGBA_DXT5_SRGB
    }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, Crunch = 64, DontUploadUponCreate = 1024, IgnoreMipmapLimit = 2048 }
    [Flags] public enum FormatUsage { Sample = 0, Linear = 1, Sparse = 2, Render = 4, Blend = 5, GetPixels = 6, SetPixels = 7, SetPixels32 = 8, ReadPixels = 9, LoadStore = 10, MSAA2x = 11 }

    public static class GraphicsFormatUtility
    {
        public static bool HasAlphaChannel(GraphicsFormat f) => f == GraphicsFormat.R8G8B8A8_UNorm || f == GraphicsFormat.R8G8B8A8_SRGB
            || f == GraphicsFormat.B8G8R8A8_UNorm || f == GraphicsFormat.B8G8R8A8_SRGB || f == GraphicsFormat.R16G16B16A16_SFloat
            || f == GraphicsFormat.R32G32B32A32_SFloat || f == GraphicsFormat.RGBA_DXT1_UNorm || f == GraphicsFormat.RGBA_DXT1_SRGB
            || f == GraphicsFormat.RGBA_DXT5_UNorm || f == GraphicsFormat.RGBA_DXT5_SRGB;
        /// <summary>
        /// Any TextureFormat not listed falls to R8G8B8A8_UNorm, and isSRGB is then ignored. For
        /// example, RGB24 and R16 both give R8G8B8A8_UNorm, unlike Unity, which gives a
        /// three-channel and a 16-bit single-channel format.
        /// </summary>
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB) => format switch
        {
            TextureFormat.R8 or TextureFormat.Alpha8 => GraphicsFormat.R8_UNorm,
            TextureFormat.RGBA32 or TextureFormat.ARGB32 => isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm,
            TextureFormat.BGRA32 => isSRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm,
            TextureFormat.RHalf => GraphicsFormat.R16_SFloat,
            TextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat,
            TextureFormat.RGBAHalf => GraphicsFormat.R16G16B16A16_SFloat,
            TextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            TextureFormat.RGFloat => GraphicsFormat.R32G32_SFloat,
            TextureFormat.RGBAFloat => GraphicsFormat.R32G32B32A32_SFloat,
            TextureFormat.DXT1 => isSRGB ? GraphicsFormat.RGBA_DXT1_SRGB : GraphicsFormat.RGBA_DXT1_UNorm,
            TextureFormat.DXT5 => isSRGB ? GraphicsFormat.RGBA_DXT5_SRGB : GraphicsFormat.RGBA_DXT5_UNorm,
            _ => GraphicsFormat.R8G8B8A8_UNorm,
        };
        public static TextureFormat GetTextureFormat(GraphicsFormat f) => f switch
        {
            GraphicsFormat.R8_UNorm => TextureFormat.R8,
            GraphicsFormat.B8G8R8A8_UNorm or GraphicsFormat.B8G8R8A8_SRGB => TextureFormat.BGRA32,
            GraphicsFormat.R16_SFloat => TextureFormat.RHalf,
            GraphicsFormat.R16G16_SFloat => TextureFormat.RGHalf,
            GraphicsFormat.R16G16B16A16_SFloat => TextureFormat.RGBAHalf,
            GraphicsFormat.R32_SFloat or GraphicsFormat.D32_SFloat => TextureFormat.RFloat,
            GraphicsFormat.R32G32_SFloat => TextureFormat.RGFloat,
            GraphicsFormat.R32G32B32A32_SFloat => TextureFormat.RGBAFloat,
            GraphicsFormat.RGBA_DXT1_UNorm or GraphicsFormat.RGBA_DXT1_SRGB => TextureFormat.DXT1,
            GraphicsFormat.RGBA_DXT5_UNorm or GraphicsFormat.RGBA_DXT5_SRGB => TextureFormat.DXT5,
            _ => TextureFormat.RGBA32,
        };
        public static bool IsSRGBFormat(GraphicsFormat f) => f.ToString().EndsWith("SRGB");
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RFloat = 14, RGFloat = 12, RHalf = 15, R8 = 16, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
}
