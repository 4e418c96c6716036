// Stand-in for the engine's render/quality settings and device description: plain static values that are
// kept as set. SystemInfo describes a plain GPU that supports compute, instancing and async readback.
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int shadowCascades { get; set; } = 4;
        public static float shadowCascade2Split { get; set; } = 1f / 3f;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.Exponential;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These capability values are fixed in this stub, whatever machine runs it, while Unity
        /// reports what the actual graphics device supports.
        /// </summary>
        public static bool supportsComputeShaders => true;
        public static bool supportsInstancing => true;
        public static bool supportsAsyncGPUReadback => true;
        public static bool supportsIndirectArgumentsBuffer => true;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static string graphicsDeviceName => "Stand-in GPU";
        public static string graphicsDeviceVendor => "Stand-in";
        public static string graphicsDeviceVersion => "Direct3D 11.0 [stand-in]";
        public static int graphicsMemorySize => 8192;
        public static int graphicsShaderLevel => 50;
        public static bool usesReversedZBuffer => true;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
        public static int maxComputeBufferInputsVertex => 8;
        /// <summary>
        /// Every format and usage is reported as supported here, unlike Unity, which answers per
        /// format and usage for the current device.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => true;
    }

    /// <summary>Puts the render stand-ins' static state back to its start (EngineLoop.Reset calls it).</summary>
    internal static class RenderStatics
    {
        internal static void Reset()
        {
            Graphics.ResetCounters(); Graphics.LastRenderParams = default;
            AsyncGPUReadback.Reset();
            Shader.ResetGlobals();
            RenderTexture.active = null;
            QualitySettings.pixelLightCount = 4; QualitySettings.shadowDistance = 150f; QualitySettings.lodBias = 1f; QualitySettings.maximumLODLevel = 0;
            QualitySettings.shadowCascades = 4; QualitySettings.shadowCascade2Split = 1f / 3f; QualitySettings.shadowCascade4Split = new Vector3(0.067f, 0.2f, 0.467f);
            QualitySettings.shadowProjection = ShadowProjection.StableFit; QualitySettings.vSyncCount = 1;
            RenderSettings.fog = false; RenderSettings.fogMode = FogMode.Exponential; RenderSettings.fogDensity = 0.01f;
            RenderSettings.fogStartDistance = 0f; RenderSettings.fogEndDistance = 300f; RenderSettings.sun = null; RenderSettings.skybox = null;
        }
    }

    public static class GL
    {
        /// <summary>No device conversion in the stand-in: the projection comes back as given.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
