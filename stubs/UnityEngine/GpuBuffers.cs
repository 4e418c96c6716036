// Stand-in for the engine's GPU buffers, compute shaders and async readback: buffers keep what SetData writes
// as bytes and give it back; Dispatch only counts; a readback completes on a later frame with the buffer's data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Byte copies between typed managed data and a buffer's byte store.</summary>
    internal static class GpuBytes
    {
        internal static void Write<T>(byte[] dst, ReadOnlySpan<T> src, int dstElement) where T : struct
        {
            var b = MemoryMarshal.AsBytes(src);
            int at = dstElement * Unsafe.SizeOf<T>();
            if (at < 0 || at + b.Length > dst.Length) throw new ArgumentOutOfRangeException(nameof(dstElement), "SetData writes past the end of the buffer");
            b.CopyTo(dst.AsSpan(at));
        }
        internal static void Read<T>(byte[] src, Span<T> dst, int srcElement) where T : struct
        {
            var b = MemoryMarshal.AsBytes(dst);
            int at = srcElement * Unsafe.SizeOf<T>();
            if (at < 0 || at + b.Length > src.Length) throw new ArgumentOutOfRangeException(nameof(srcElement), "GetData reads past the end of the buffer");
            src.AsSpan(at, b.Length).CopyTo(b);
        }
        internal static T[] Copy<T>(byte[] src, int offset, int size) where T : struct
        {
            if (offset < 0 || size < 0 || offset + size > src.Length) return null;
            var r = new T[size / Unsafe.SizeOf<T>()];
            src.AsSpan(offset, r.Length * Unsafe.SizeOf<T>()).CopyTo(MemoryMarshal.AsBytes(r.AsSpan()));
            return r;
        }
    }

    /// <summary>A GPU buffer: count elements of stride bytes, kept in a byte array.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        [Flags] public enum UsageFlags { None = 0, LockBufferForWrite = 1 }

        public struct IndirectDrawIndexedArgs
        {
            public uint indexCountPerInstance, instanceCount, startIndex, baseVertexIndex, startInstance;
            public const int size = 20;
        }

        /// <summary>Buffers made and not yet released (tests read it to find leaks).</summary>
        public static int LiveCount;

        internal byte[] m_Data;
        public int count { get; }
        public int stride { get; }
        public Target target { get; }
        public string name { get; set; } = "";
        public UsageFlags usageFlags { get; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("GraphicsBuffer count and stride must be positive");
            this.target = target; this.count = count; this.stride = stride;
            m_Data = new byte[(long)count * stride];
            LiveCount++;
        }
        public GraphicsBuffer(Target target, UsageFlags usageFlags, int count, int stride) : this(target, count, stride) { this.usageFlags = usageFlags; }
        internal GraphicsBuffer(Target target, int stride, byte[] data) : this(target, Math.Max(1, data.Length / stride), stride)
        { data.AsSpan(0, Math.Min(data.Length, m_Data.Length)).CopyTo(m_Data); }

        public bool IsValid() => m_Data != null;
        public void Release() { if (m_Data != null) LiveCount--; m_Data = null; }
        public void Dispose() => Release();
        byte[] Data => m_Data ?? throw new ObjectDisposedException(name, "the GraphicsBuffer was released");

        public void SetData(Array data)
        {
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(h.AddrOfPinnedObject(), Data, 0, Math.Min(Buffer.ByteLength(data), Data.Length)); } finally { h.Free(); }
        }
        public void SetData<T>(T[] data) where T : struct => GpuBytes.Write<T>(Data, data, 0);
        public void SetData<T>(List<T> data) where T : struct => GpuBytes.Write<T>(Data, CollectionsMarshal.AsSpan(data), 0);
        public void SetData<T>(NativeArray<T> data) where T : struct => GpuBytes.Write<T>(Data, data.AsSpan(), 0);
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
            => GpuBytes.Write<T>(Data, data.AsSpan(managedBufferStartIndex, count), graphicsBufferStartIndex);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
            => GpuBytes.Write<T>(Data, CollectionsMarshal.AsSpan(data).Slice(managedBufferStartIndex, count), graphicsBufferStartIndex);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
            => GpuBytes.Write<T>(Data, data.AsSpan().Slice(nativeBufferStartIndex, count), graphicsBufferStartIndex);
        public void GetData<T>(T[] data) where T : struct => GpuBytes.Read<T>(Data, data.AsSpan(0, Math.Min(data.Length, Data.Length / Unsafe.SizeOf<T>())), 0);
        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => GpuBytes.Read<T>(Data, data.AsSpan(managedBufferStartIndex, count), computeBufferStartIndex);
        /// <summary>
        /// The counter value is dropped in this stub, unlike Unity, which sets the hidden counter
        /// of an Append or Counter buffer to it.
        /// </summary>
        public void SetCounterValue(uint counterValue) { }
    }

    /// <summary>The older GPU buffer kind: same keeping of bytes as GraphicsBuffer.</summary>
    public sealed class ComputeBuffer : IDisposable
    {
        internal byte[] m_Data;
        public int count { get; }
        public int stride { get; }
        public ComputeBufferType type { get; }
        public string name { get; set; } = "";

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be positive");
            this.count = count; this.stride = stride; this.type = type;
            m_Data = new byte[(long)count * stride];
            GraphicsBuffer.LiveCount++;
        }
        public bool IsValid() => m_Data != null;
        public void Release() { if (m_Data != null) GraphicsBuffer.LiveCount--; m_Data = null; }
        public void Dispose() => Release();
        byte[] Data => m_Data ?? throw new ObjectDisposedException(name, "the ComputeBuffer was released");

        public void SetData<T>(T[] data) where T : struct => GpuBytes.Write<T>(Data, data, 0);
        public void SetData<T>(List<T> data) where T : struct => GpuBytes.Write<T>(Data, CollectionsMarshal.AsSpan(data), 0);
        public void SetData<T>(NativeArray<T> data) where T : struct => GpuBytes.Write<T>(Data, data.AsSpan(), 0);
        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => GpuBytes.Write<T>(Data, data.AsSpan(managedBufferStartIndex, count), computeBufferStartIndex);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => GpuBytes.Write<T>(Data, CollectionsMarshal.AsSpan(data).Slice(managedBufferStartIndex, count), computeBufferStartIndex);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => GpuBytes.Write<T>(Data, data.AsSpan().Slice(nativeBufferStartIndex, count), computeBufferStartIndex);
        public void GetData<T>(T[] data) where T : struct => GpuBytes.Read<T>(Data, data.AsSpan(0, Math.Min(data.Length, Data.Length / Unsafe.SizeOf<T>())), 0);
        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => GpuBytes.Read<T>(Data, data.AsSpan(managedBufferStartIndex, count), computeBufferStartIndex);
        /// <summary>
        /// The counter value is dropped in this stub, unlike Unity, which sets the hidden counter
        /// of an Append or Counter buffer to it.
        /// </summary>
        public void SetCounterValue(uint counterValue) { }
    }

    /// <summary>A compute shader: kernels are numbered by name as asked, values set on it are kept,
    /// Dispatch computes nothing and is counted.</summary>
    public sealed class ComputeShader : Object
    {
        List<string> m_Kernels = new List<string>();
        Dictionary<int, object> m_Values = new Dictionary<int, object>();
        Dictionary<(int, int), object> m_KernelValues = new Dictionary<(int, int), object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        /// <summary>Dispatch calls made on this shader.</summary>
        public int DispatchCount;

        public ComputeShader() { }
        internal ComputeShader(string name) { this.name = name; }
        internal override void OnInstantiated(Object source)
        {
            var s = (ComputeShader)source;
            m_Values = new Dictionary<int, object>(s.m_Values); m_KernelValues = new Dictionary<(int, int), object>(s.m_KernelValues); m_Keywords = new HashSet<string>(s.m_Keywords);
        }

        /// <summary>
        /// Any non-empty name counts as a kernel in this stub, unlike Unity, which is true only for
        /// kernels compiled into the shader.
        /// </summary>
        public bool HasKernel(string name) => !string.IsNullOrEmpty(name);
        public int FindKernel(string name)
        {
            if (!HasKernel(name)) throw new ArgumentException("Kernel '" + name + "' not found");
            // Kernel indices are handed out in the order names are first asked for, so the same
            // name gives the same index on this instance. In Unity, the indices come from the
            // kernels compiled into the shader.
            int i = m_Kernels.IndexOf(name);
            if (i < 0) { m_Kernels.Add(name); i = m_Kernels.Count - 1; }
            return i;
        }

        public void SetFloat(int nameID, float val) => m_Values[nameID] = val;
        public void SetFloat(string name, float val) => SetFloat(Shader.PropertyToID(name), val);
        public void SetInt(int nameID, int val) => m_Values[nameID] = val;
        public void SetInt(string name, int val) => SetInt(Shader.PropertyToID(name), val);
        public void SetBool(int nameID, bool val) => m_Values[nameID] = val ? 1 : 0;
        public void SetBool(string name, bool val) => SetBool(Shader.PropertyToID(name), val);
        public void SetInts(int nameID, params int[] values) => m_Values[nameID] = (int[])values.Clone();
        public void SetInts(string name, params int[] values) => SetInts(Shader.PropertyToID(name), values);
        public void SetFloats(int nameID, params float[] values) => m_Values[nameID] = (float[])values.Clone();
        public void SetFloats(string name, params float[] values) => SetFloats(Shader.PropertyToID(name), values);
        public void SetVector(int nameID, Vector4 val) => m_Values[nameID] = val;
        public void SetVector(string name, Vector4 val) => SetVector(Shader.PropertyToID(name), val);
        public void SetVectorArray(int nameID, Vector4[] values) => m_Values[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetMatrix(int nameID, Matrix4x4 val) => m_Values[nameID] = val;
        public void SetMatrix(string name, Matrix4x4 val) => SetMatrix(Shader.PropertyToID(name), val);
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Values[nameID] = (Matrix4x4[])values.Clone();
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => m_KernelValues[(kernelIndex, nameID)] = buffer;
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => SetBuffer(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => m_KernelValues[(kernelIndex, nameID)] = buffer;
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => SetBuffer(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => m_KernelValues[(kernelIndex, nameID)] = texture;
        public void SetTexture(int kernelIndex, string name, Texture texture) => SetTexture(kernelIndex, Shader.PropertyToID(name), texture);
        /// <summary>
        /// The mip level is ignored in this stub, unlike Unity, which binds only that mip of the
        /// texture.
        /// </summary>
        public void SetTexture(int kernelIndex, int nameID, Texture texture, int mipLevel) => m_KernelValues[(kernelIndex, nameID)] = texture;
        public void SetTexture(int kernelIndex, int nameID, RenderTargetIdentifier rt) => m_KernelValues[(kernelIndex, nameID)] = rt;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        /// <summary>What was set under a property id (kernel -1 for shader-wide values), or null.</summary>
        public object GetValue(int nameID, int kernelIndex = -1)
            => kernelIndex < 0 ? (m_Values.TryGetValue(nameID, out var v) ? v : null) : (m_KernelValues.TryGetValue((kernelIndex, nameID), out var k) ? k : null);

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            // No kernel runs here, unlike Unity, which runs the kernel on the GPU. The only
            // effects are the range check on the index and the two counters. An index is valid
            // only after FindKernel has handed it out on this instance.
            if (kernelIndex < 0 || kernelIndex >= m_Kernels.Count) throw new ArgumentException("Dispatch of an unknown kernel " + kernelIndex);
            DispatchCount++; Graphics.Dispatches++;
        }
        /// <summary>
        /// The args buffer and offset are ignored and the kernel index is not checked in this stub,
        /// unlike Unity, which reads the thread group counts from the buffer at that offset.
        /// </summary>
        public void DispatchIndirect(int kernelIndex, GraphicsBuffer argsBuffer, uint argsOffset = 0) { DispatchCount++; Graphics.Dispatches++; }
        /// <summary>
        /// The args buffer and offset are ignored and the kernel index is not checked in this stub,
        /// unlike Unity, which reads the thread group counts from the buffer at that offset.
        /// </summary>
        public void DispatchIndirect(int kernelIndex, ComputeBuffer argsBuffer, uint argsOffset = 0) { DispatchCount++; Graphics.Dispatches++; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A readback: the data is taken when asked and handed over on a later frame.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public byte[] Data; public bool Done, Error; public int Frame, Width, Height, Depth, Layers;
            public Action<AsyncGPUReadbackRequest> Callback; public bool Called;
        }
        internal State m_State;

        public bool done => m_State == null || m_State.Done;
        public bool hasError => m_State == null || m_State.Error;
        public int width => m_State?.Width ?? 0;
        public int height => m_State?.Height ?? 0;
        public int depth => m_State?.Depth ?? 0;
        public int layerCount => m_State?.Layers ?? 0;
        public int layerDataSize => m_State?.Data == null ? 0 : m_State.Data.Length / Math.Max(1, layerCount);

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_State == null || !m_State.Done) throw new InvalidOperationException("the readback is not done");
            if (m_State.Error) throw new InvalidOperationException("the readback failed");
            int size = layerDataSize;
            return NativeArray<T>.Wrap(GpuBytes.Copy<T>(m_State.Data, layer * size, size));
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it updates the request's status. Here a
        /// request completes only when EngineLoop.FrameEnd fires on a later frame.
        /// </summary>
        public void Update() { }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<AsyncGPUReadbackRequest.State> s_Pending = new List<AsyncGPUReadbackRequest.State>();

        static AsyncGPUReadbackRequest Start(byte[] data, int width, int height, int depth, int layers, Action<AsyncGPUReadbackRequest> callback)
        {
            var st = new AsyncGPUReadbackRequest.State { Data = data, Error = data == null, Frame = Time.frameCount, Width = width, Height = height, Depth = depth, Layers = layers, Callback = callback };
            s_Pending.Add(st);
            // Subscribed again each time: EngineLoop.Reset may forget the handler.
            EngineLoop.FrameEnd -= OnFrameEnd;
            EngineLoop.FrameEnd += OnFrameEnd;
            return new AsyncGPUReadbackRequest { m_State = st };
        }

        static void OnFrameEnd()
        {
            int frame = Time.frameCount;
            foreach (var st in s_Pending.ToArray())
                if (st.Frame < frame) Finish(st);
        }

        internal static void Finish(AsyncGPUReadbackRequest.State st)
        {
            if (st == null) return;
            s_Pending.Remove(st);
            st.Done = true;
            if (st.Called) return;
            st.Called = true;
            st.Callback?.Invoke(new AsyncGPUReadbackRequest { m_State = st });
        }

        /// <summary>Forgets every pending request (tests use it between worlds).</summary>
        public static void Reset() => s_Pending.Clear();

        internal static byte[] Slice(byte[] data, int size, int offset)
            => data == null || offset < 0 || size < 0 || offset + size > data.Length ? null : data.AsSpan(offset, size).ToArray();

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Start(src?.m_Data?.Clone() as byte[], src?.m_Data?.Length ?? 0, 1, 1, 1, callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
            => Start(Slice(src?.m_Data, size, offset), size, 1, 1, 1, callback);
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Start(src?.m_Data?.Clone() as byte[], src?.m_Data?.Length ?? 0, 1, 1, 1, callback);
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
            => Start(Slice(src?.m_Data, size, offset), size, 1, 1, 1, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
            => Request(src, mipIndex, src != null ? src.TextureFormatForReadback : TextureFormat.RGBA32, callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            if (src == null) return Start(null, 0, 0, 0, 0, callback);
            int w = Math.Max(1, src.width >> mipIndex), h = Math.Max(1, src.height >> mipIndex), layers = src.ElementCount;
            var all = new List<byte>();
            for (int e = 0; e < layers; e++) all.AddRange(TextureCodec.Encode(src.ElementPixels(e, mipIndex), dstFormat));
            return Start(all.ToArray(), w, h, 1, layers, callback);
        }
    }
}
