// Stand-in for Unity.Collections, Unity.Jobs and Unity.Profiling: NativeArray sits on a managed array,
// jobs run inline when scheduled, profiler markers and recorders do nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DeallocateOnJobCompletionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    /// <summary>A fixed-length array over ordinary managed memory (a view: array, start, length).</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;
        internal int m_Start, m_Length;

        /// <summary>
        /// The allocator and options are ignored and the memory is always zeroed, whereas Unity
        /// allocates native memory and leaves it unset under UninitializedMemory.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        { m_Array = new T[length]; m_Start = 0; m_Length = length; }
        public NativeArray(T[] array, Allocator allocator)
        { m_Array = (T[])array.Clone(); m_Start = 0; m_Length = array.Length; }
        public NativeArray(NativeArray<T> array, Allocator allocator)
        { m_Array = array.ToArray(); m_Start = 0; m_Length = m_Array.Length; }
        internal NativeArray(T[] array, int start, int length) { m_Array = array; m_Start = start; m_Length = length; }

        public int Length => m_Length;
        public bool IsCreated => m_Array != null;
        public T this[int index]
        {
            get { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException(); return m_Array[m_Start + index]; }
            set { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException(); m_Array[m_Start + index] = value; }
        }
        /// <summary>
        /// Only this copy of the struct drops its array; other copies keep reading and writing the
        /// same data, while Unity frees the shared native memory for every copy.
        /// </summary>
        public void Dispose() { m_Array = null; m_Length = 0; }
        public Span<T> AsSpan() => new Span<T>(m_Array, m_Start, m_Length);
        public T[] ToArray() => m_Array == null ? new T[0] : AsSpan().ToArray();
        public void CopyFrom(T[] array) => array.AsSpan().CopyTo(AsSpan());
        public void CopyFrom(NativeArray<T> array) => array.AsSpan().CopyTo(AsSpan());
        public void CopyTo(T[] array) => AsSpan().CopyTo(array);
        public void CopyTo(NativeArray<T> array) => AsSpan().CopyTo(array.AsSpan());
        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => src.CopyTo(dst);
        public static void Copy(T[] src, NativeArray<T> dst, int length) => src.AsSpan(0, length).CopyTo(dst.AsSpan());
        public static void Copy(NativeArray<T> src, T[] dst, int length) => src.AsSpan().Slice(0, length).CopyTo(dst);
        /// <summary>The same bytes seen as another element type (copied: managed arrays cannot alias).</summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            // expectedTypeSize is not used, and trailing bytes that do not fill a whole U are
            // dropped (12 bytes as an 8-byte U give one element), where Unity checks the sizes and
            // throws.
            var bytes = MemoryMarshal.AsBytes(AsSpan());
            var r = new U[bytes.Length / Unsafe.SizeOf<U>()];
            bytes.Slice(0, r.Length * Unsafe.SizeOf<U>()).CopyTo(MemoryMarshal.AsBytes(r.AsSpan()));
            return new NativeArray<U>(r, 0, r.Length);
        }
        public NativeArray<U> Reinterpret<U>() where U : struct => Reinterpret<U>(Unsafe.SizeOf<T>());
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return m_Array[m_Start + i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>Wraps an array without copying (the stand-ins hand out their data this way).</summary>
        internal static NativeArray<T> Wrap(T[] array) => new NativeArray<T>(array, 0, array.Length);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        public static int SizeOf(Type t) => Marshal.SizeOf(t);
    }
}

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }
    public interface IJobParallelFor { void Execute(int index); }

    /// <summary>Jobs run at once when scheduled, so every handle is already complete.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
        public static JobHandle CombineDependencies(JobHandle a, JobHandle b) => default;
        public static JobHandle CombineDependencies(JobHandle a, JobHandle b, JobHandle c) => default;
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// innerloopBatchCount and dependsOn are ignored, and every index runs in order on the
        /// calling thread instead of on Unity's worker threads.
        /// </summary>
        public static JobHandle Schedule<T>(this T job, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        { for (int i = 0; i < arrayLength; i++) job.Execute(i); return default; }
        public static void Run<T>(this T job, int arrayLength) where T : struct, IJobParallelFor
        { for (int i = 0; i < arrayLength; i++) job.Execute(i); }
    }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory { Render, Scripts, Memory, Physics, Internal }
    [Flags] public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, SumAllSamplesInFrame = 4, WrapAroundWhenCapacityReached = 8, CollectOnlyOnCurrentThread = 16, Default = 1 }

    /// <summary>A named marker; Begin/End and Auto scopes do nothing.</summary>
    public struct ProfilerMarker
    {
        public readonly string Name;
        public ProfilerMarker(string name) { Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { Name = name; }
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => default;
        public struct AutoScope : IDisposable { public void Dispose() { } }
    }

    /// <summary>No engine counters here: a recorder is never valid and reads 0.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public bool Valid => false;
        public long LastValue => 0;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;
        public void Dispose() { }
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>Memory numbers come from the managed heap.</summary>
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        /// <summary>
        /// Always 0 here, where Unity reports the object's native memory size.
        /// </summary>
        public static long GetRuntimeMemorySizeLong(UnityEngine.Object o) => 0;
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}
