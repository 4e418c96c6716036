// Stand-in for the engine's draw submission: Graphics and CommandBuffer draw nothing but count their calls
// (Graphics' public counters), and their data work is real: buffer copies and writes, texture copies and
// blits, compute parameters, readbacks. A CommandBuffer records its calls and does them when executed.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>How a mesh is drawn by Graphics.RenderMesh*.</summary>
    public struct RenderParams
    {
        public Material material;
        public Camera camera;
        public int layer;
        public uint renderingLayerMask;
        public int rendererPriority;
        public Bounds worldBounds;
        public MotionVectorGenerationMode motionVectorMode;
        public ReflectionProbeUsage reflectionProbeUsage;
        public LightProbeUsage lightProbeUsage;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public MaterialPropertyBlock matProps;
        public RenderParams(Material mat)
        {
            material = mat; camera = null; layer = 0; renderingLayerMask = 1; rendererPriority = 0; worldBounds = default;
            motionVectorMode = MotionVectorGenerationMode.Camera; reflectionProbeUsage = ReflectionProbeUsage.Off; lightProbeUsage = LightProbeUsage.Off;
            shadowCastingMode = ShadowCastingMode.Off; receiveShadows = false; matProps = null;
        }
    }

    public static class Graphics
    {
        /// <summary>Draw calls of any kind (direct, instanced, indirect, procedural, from command buffers).</summary>
        public static int DrawCalls;
        /// <summary>Instances those draws asked for (indirect draws read the count from their argument buffer).</summary>
        public static long InstancesDrawn;
        /// <summary>Indirect draws (RenderMeshIndirect, DrawMeshInstancedIndirect).</summary>
        public static int IndirectDrawCalls;
        /// <summary>Compute dispatches (direct and from command buffers).</summary>
        public static int Dispatches;
        public static int Blits, TextureCopies, BufferCopies, CommandBuffersExecuted;
        /// <summary>The last draw's render params (tests look at what was submitted).</summary>
        public static RenderParams LastRenderParams;

        public static void ResetCounters() { DrawCalls = 0; InstancesDrawn = 0; IndirectDrawCalls = 0; Dispatches = 0; Blits = TextureCopies = BufferCopies = CommandBuffersExecuted = 0; }

        static void Draw(Mesh mesh, Material material, long instances)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            DrawCalls++; InstancesDrawn += Math.Max(0, instances);
        }
        /// <summary>Instances asked for by indexed indirect commands (5 uints each, instance count second).</summary>
        internal static long IndirectInstances(byte[] args, int byteOffset, int commands)
        {
            long n = 0;
            if (args == null) return 0;
            for (int c = 0; c < commands; c++)
            {
                int at = byteOffset + c * 20 + 4;
                if (at + 4 <= args.Length) n += BitConverter.ToUInt32(args, at);
            }
            return n;
        }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
        { Draw(mesh, rparams.material, 1); LastRenderParams = rparams; }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged
        { Draw(mesh, rparams.material, Math.Min(instanceCount < 0 ? instanceData.Length : instanceCount, instanceData.Length - startInstance)); LastRenderParams = rparams; }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged
        { Draw(mesh, rparams.material, Math.Min(instanceCount < 0 ? instanceData.Count : instanceCount, instanceData.Count - startInstance)); LastRenderParams = rparams; }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, NativeArray<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged
        { Draw(mesh, rparams.material, Math.Min(instanceCount < 0 ? instanceData.Length : instanceCount, instanceData.Length - startInstance)); LastRenderParams = rparams; }
        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0)
        {
            if (commandBuffer == null || !commandBuffer.IsValid()) throw new ArgumentException("RenderMeshIndirect needs a live argument buffer");
            Draw(mesh, rparams.material, IndirectInstances(commandBuffer.m_Data, startCommand * 20, commandCount));
            IndirectDrawCalls++; LastRenderParams = rparams;
        }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true)
            => Draw(mesh, material, 1);
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null)
            => Draw(mesh, material, Math.Min(count, matrices.Length));
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null)
            => Draw(mesh, material, matrices.Count);
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null)
        { Draw(mesh, material, IndirectInstances(bufferWithArgs?.m_Data, argsOffset, 1)); IndirectDrawCalls++; }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null)
        { Draw(mesh, material, IndirectInstances(bufferWithArgs?.m_Data, argsOffset, 1)); IndirectDrawCalls++; }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1, Camera camera = null, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0)
        { if (material == null) throw new ArgumentNullException(nameof(material)); DrawCalls++; InstancesDrawn += instanceCount; }

        /// <summary>Copies the source's pixels into the target, resized to it.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blits++;
            // Blit makes dest the active render texture before the null check, so a null source or
            // dest still changes RenderTexture.active and counts a blit, but copies no pixels.
            RenderTexture.active = dest;
            if (source == null || dest == null) return;
            // Nothing is rendered here: only the first element's top level is read, resized to the
            // target and written into its element 0.
            var px = TextureCodec.Resize(source.ElementPixels(0, 0), source.width, source.height, dest.width, dest.height);
            dest.m_Elements[0] = TextureCodec.Encode(px, dest.m_Format);
        }
        /// <summary>
        /// The material and pass are ignored, so this is a plain resized copy, unlike Unity, which
        /// draws the source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => Blit(source, dest);
        /// <summary>
        /// Scale and offset are ignored and the whole source is copied, unlike Unity, which applies
        /// them to the source texture coordinates.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Blit(source, dest);

        public static void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest)
        {
            if (source?.m_Data == null || dest?.m_Data == null) throw new ArgumentException("CopyBuffer needs two live buffers");
            BufferCopies++;
            source.m_Data.AsSpan(0, Math.Min(source.m_Data.Length, dest.m_Data.Length)).CopyTo(dest.m_Data);
        }

        public static void CopyTexture(Texture src, Texture dst)
        { for (int e = 0; e < Math.Min(src.ElementCount, dst.ElementCount); e++) CopyTexture(src, e, 0, dst, e, 0); }
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) => CopyTexture(src, srcElement, 0, dst, dstElement, 0);
        /// <summary>Only top levels are kept: a copy between top levels moves the bytes (same format) or pixels.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            TextureCopies++;
            // Mip levels other than 0 are not copied: the call is counted but does nothing, unlike
            // Unity, which copies that mip level.
            if (srcMip != 0 || dstMip != 0) return;
            if (src.m_Format == dst.m_Format && src.width == dst.width && src.height == dst.height)
                dst.m_Elements[dstElement] = (byte[])src.Element(srcElement).Clone();
            else if (!TextureCodec.IsBlock(dst.m_Format))
                dst.m_Elements[dstElement] = TextureCodec.Encode(TextureCodec.Resize(src.ElementPixels(srcElement, 0), src.width, src.height, dst.width, dst.height), dst.m_Format);
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            TextureCopies++;
            // A region copy to a block-compressed target or any mip above 0 is counted but
            // skipped, unlike Unity, which copies these too.
            if (srcMip != 0 || dstMip != 0 || TextureCodec.IsBlock(dst.m_Format)) return;
            dst.SetRegion(dstElement, dstX, dstY, srcWidth, srcHeight, src.GetRegion(srcElement, srcX, srcY, srcWidth, srcHeight));
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer) { CommandBuffersExecuted++; buffer.Run(); }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Records calls (counted by kind) and does their data work when executed.</summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<(string kind, Action run)> m_Commands = new List<(string, Action)>();
        readonly Dictionary<string, int> m_Counts = new Dictionary<string, int>();

        public string name { get; set; } = "";
        /// <summary>How many calls of a kind (the method name) were recorded since the last Clear.</summary>
        public int Count(string kind) => m_Counts.TryGetValue(kind, out int n) ? n : 0;
        /// <summary>Times the buffer was executed.</summary>
        public int Executions { get; private set; }

        public CommandBuffer() { }
        public void Clear() { m_Commands.Clear(); m_Counts.Clear(); }
        public void Release() => Clear();
        public void Dispose() => Clear();

        void Add(string kind, Action run)
        {
            m_Commands.Add((kind, run));
            m_Counts[kind] = Count(kind) + 1;
        }
        internal void Run()
        {
            Executions++;
            foreach (var c in m_Commands.ToArray()) c.run?.Invoke();
        }

        /// <summary>
        /// Built-in targets such as the camera target resolve to null here. Copies and blits that
        /// name one then move no data.
        /// </summary>
        static Texture TextureOf(RenderTargetIdentifier rt) => rt.Texture != null ? rt.Texture : rt.NameID > 0 ? Shader.GetGlobalTexture(rt.NameID) : null;

        // ---- compute
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) => Add(nameof(SetComputeBufferParam), () => computeShader.SetBuffer(kernelIndex, nameID, buffer));
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer) => SetComputeBufferParam(computeShader, kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) => Add(nameof(SetComputeBufferParam), () => computeShader.SetBuffer(kernelIndex, nameID, buffer));
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer) => SetComputeBufferParam(computeShader, kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) => Add(nameof(SetComputeFloatParam), () => computeShader.SetFloat(nameID, val));
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) => SetComputeFloatParam(computeShader, Shader.PropertyToID(name), val);
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) => Add(nameof(SetComputeIntParam), () => computeShader.SetInt(nameID, val));
        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) => SetComputeIntParam(computeShader, Shader.PropertyToID(name), val);
        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values) { var v = (int[])values.Clone(); Add(nameof(SetComputeIntParams), () => computeShader.SetInts(nameID, v)); }
        public void SetComputeIntParams(ComputeShader computeShader, string name, params int[] values) => SetComputeIntParams(computeShader, Shader.PropertyToID(name), values);
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) => Add(nameof(SetComputeVectorParam), () => computeShader.SetVector(nameID, val));
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) => SetComputeVectorParam(computeShader, Shader.PropertyToID(name), val);
        public void SetComputeVectorArrayParam(ComputeShader computeShader, int nameID, Vector4[] values) { var v = (Vector4[])values.Clone(); Add(nameof(SetComputeVectorArrayParam), () => computeShader.SetVectorArray(nameID, v)); }
        public void SetComputeVectorArrayParam(ComputeShader computeShader, string name, Vector4[] values) => SetComputeVectorArrayParam(computeShader, Shader.PropertyToID(name), values);
        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val) => Add(nameof(SetComputeMatrixParam), () => computeShader.SetMatrix(nameID, val));
        public void SetComputeMatrixParam(ComputeShader computeShader, string name, Matrix4x4 val) => SetComputeMatrixParam(computeShader, Shader.PropertyToID(name), val);
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) => Add(nameof(SetComputeTextureParam), () => computeShader.SetTexture(kernelIndex, nameID, rt));
        /// <summary>
        /// The mip level is dropped and the whole texture is bound, unlike Unity, which binds only
        /// that mip.
        /// </summary>
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt, int mipLevel) => SetComputeTextureParam(computeShader, kernelIndex, nameID, rt);
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) => SetComputeTextureParam(computeShader, kernelIndex, Shader.PropertyToID(name), rt);
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
            => Add(nameof(DispatchCompute), () => computeShader.Dispatch(kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ));
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, GraphicsBuffer indirectBuffer, uint argsOffset)
            => Add(nameof(DispatchCompute), () => computeShader.DispatchIndirect(kernelIndex, indirectBuffer, argsOffset));

        // ---- data
        public void SetBufferData(GraphicsBuffer buffer, Array data) { var copy = (Array)data.Clone(); Add(nameof(SetBufferData), () => buffer.SetData(copy)); }
        public void SetBufferData<T>(GraphicsBuffer buffer, T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
        { var copy = (T[])data.Clone(); Add(nameof(SetBufferData), () => buffer.SetData(copy, managedBufferStartIndex, graphicsBufferStartIndex, count)); }
        public void SetBufferData<T>(GraphicsBuffer buffer, List<T> data) where T : struct { var copy = data.ToArray(); Add(nameof(SetBufferData), () => buffer.SetData(copy)); }
        public void SetBufferData<T>(GraphicsBuffer buffer, NativeArray<T> data) where T : struct { var copy = data.ToArray(); Add(nameof(SetBufferData), () => buffer.SetData(copy)); }
        public void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest) => Add(nameof(CopyBuffer), () => Graphics.CopyBuffer(source, dest));
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) => Add(nameof(CopyTexture), () => { var s = TextureOf(src); var d = TextureOf(dst); if (s != null && d != null) Graphics.CopyTexture(s, d); });
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, RenderTargetIdentifier dst, int dstElement) => CopyTexture(src, srcElement, 0, dst, dstElement, 0);
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, RenderTargetIdentifier dst, int dstElement, int dstMip)
            => Add(nameof(CopyTexture), () => { var s = TextureOf(src); var d = TextureOf(dst); if (s != null && d != null) Graphics.CopyTexture(s, srcElement, srcMip, d, dstElement, dstMip); });
        /// <summary>
        /// If the destination does not resolve to a RenderTexture, only Graphics.Blits is raised
        /// and no pixels move. Unity would still blit to that target.
        /// </summary>
        public void Blit(Texture source, RenderTargetIdentifier dest) => Add(nameof(Blit), () => { if (TextureOf(dest) is RenderTexture rt) Graphics.Blit(source, rt); else Graphics.Blits++; });
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Add(nameof(Blit), () => { if (TextureOf(dest) is RenderTexture rt) Graphics.Blit(TextureOf(source), rt); else Graphics.Blits++; });
        /// <summary>
        /// The material and pass are ignored, as in Graphics.Blit above.
        /// </summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1) => Blit(source, dest);

        public void RequestAsyncReadback(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback) => Add(nameof(RequestAsyncReadback), () => AsyncGPUReadback.Request(src, callback));
        public void RequestAsyncReadback(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback) => Add(nameof(RequestAsyncReadback), () => AsyncGPUReadback.Request(src, size, offset, callback));
        public void RequestAsyncReadback(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback) => Add(nameof(RequestAsyncReadback), () => AsyncGPUReadback.Request(src, callback));
        public void RequestAsyncReadback(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback) => Add(nameof(RequestAsyncReadback), () => AsyncGPUReadback.Request(src, size, offset, callback));
        public void RequestAsyncReadback(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) => Add(nameof(RequestAsyncReadback), () => AsyncGPUReadback.Request(src, mipIndex, dstFormat, callback));

        // ---- globals
        public void SetGlobalFloat(int nameID, float value) => Add(nameof(SetGlobalFloat), () => Shader.SetGlobalFloat(nameID, value));
        public void SetGlobalFloat(string name, float value) => SetGlobalFloat(Shader.PropertyToID(name), value);
        public void SetGlobalInt(int nameID, int value) => Add(nameof(SetGlobalInt), () => Shader.SetGlobalInt(nameID, value));
        public void SetGlobalVector(int nameID, Vector4 value) => Add(nameof(SetGlobalVector), () => Shader.SetGlobalVector(nameID, value));
        public void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(Shader.PropertyToID(name), value);
        public void SetGlobalColor(int nameID, Color value) => Add(nameof(SetGlobalColor), () => Shader.SetGlobalColor(nameID, value));
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Add(nameof(SetGlobalMatrix), () => Shader.SetGlobalMatrix(nameID, value));
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add(nameof(SetGlobalTexture), () => Shader.SetGlobalTexture(nameID, TextureOf(value)));
        public void SetGlobalBuffer(int nameID, GraphicsBuffer value) => Add(nameof(SetGlobalBuffer), () => Shader.SetGlobalBuffer(nameID, value));
        public void SetGlobalBuffer(string name, GraphicsBuffer value) => SetGlobalBuffer(Shader.PropertyToID(name), value);
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) => Add(nameof(SetGlobalBuffer), () => Shader.SetGlobalBuffer(nameID, value));
        public void EnableShaderKeyword(string keyword) => Add(nameof(EnableShaderKeyword), () => Shader.EnableKeyword(keyword));
        public void DisableShaderKeyword(string keyword) => Add(nameof(DisableShaderKeyword), () => Shader.DisableKeyword(keyword));

        // ---- state (kept nowhere: nothing is rasterised)
        public void SetGlobalDepthBias(float bias, float slopeBias) => Add(nameof(SetGlobalDepthBias), null);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add(nameof(SetRenderTarget), null);
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) => Add(nameof(SetRenderTarget), null);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Add(nameof(SetRenderTarget), null);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Add(nameof(SetViewProjectionMatrices), null);
        public void SetViewport(Rect pixelRect) => Add(nameof(SetViewport), null);
        public void SetRandomWriteTarget(int index, GraphicsBuffer buffer) => Add(nameof(SetRandomWriteTarget), null);
        public void SetRandomWriteTarget(int index, GraphicsBuffer buffer, bool preserveCounterValue) => Add(nameof(SetRandomWriteTarget), null);
        public void SetRandomWriteTarget(int index, ComputeBuffer buffer) => Add(nameof(SetRandomWriteTarget), null);
        public void SetRandomWriteTarget(int index, RenderTargetIdentifier rt) => Add(nameof(SetRandomWriteTarget), null);
        public void ClearRandomWriteTargets() => Add(nameof(ClearRandomWriteTargets), null);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => Add(nameof(ClearRenderTarget), null);
        public void BeginSample(string name) => Add(nameof(BeginSample), null);
        public void EndSample(string name) => Add(nameof(EndSample), null);
        /// <summary>
        /// The filter mode is ignored. Running the buffer binds a new RenderTexture under the
        /// property id as a global texture.
        /// </summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point, RenderTextureFormat format = RenderTextureFormat.Default)
            => Add(nameof(GetTemporaryRT), () => Shader.SetGlobalTexture(nameID, new RenderTexture(width, height, depthBuffer, format)));
        /// <summary>
        /// Releasing does nothing here: the texture set by GetTemporaryRT stays bound as a global,
        /// unlike Unity, which frees the temporary target.
        /// </summary>
        public void ReleaseTemporaryRT(int nameID) => Add(nameof(ReleaseTemporaryRT), null);

        // ---- draws (counted when executed)
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null)
            => Add(nameof(DrawMeshInstancedIndirect), () => { Graphics.DrawCalls++; Graphics.IndirectDrawCalls++; Graphics.InstancesDrawn += Graphics.IndirectInstances(bufferWithArgs?.m_Data, argsOffset, 1); });
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null)
            => Add(nameof(DrawMeshInstancedIndirect), () => { Graphics.DrawCalls++; Graphics.IndirectDrawCalls++; Graphics.InstancesDrawn += Graphics.IndirectInstances(bufferWithArgs?.m_Data, argsOffset, 1); });
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties = null)
            => Add(nameof(DrawMeshInstanced), () => { Graphics.DrawCalls++; Graphics.InstancesDrawn += count; });
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
            => Add(nameof(DrawMesh), () => { Graphics.DrawCalls++; Graphics.InstancesDrawn++; });
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1)
            => Add(nameof(DrawRenderer), () => { Graphics.DrawCalls++; Graphics.InstancesDrawn++; });
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null)
            => Add(nameof(DrawProcedural), () => { Graphics.DrawCalls++; Graphics.InstancesDrawn += instanceCount; });
    }
}
