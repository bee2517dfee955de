// Stand-in for Unity's job system, native containers and Burst: a scheduled job runs on the spot, in index order.
using System;
using System.Collections.Generic;

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    /// <summary>The job has already run when Schedule returns, so there is nothing left to wait for.</summary>
    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// innerloopBatchCount and dependsOn are ignored; in Unity the batch count sets how many
        /// indices a worker takes at a time, and the job waits on dependsOn.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    /// <summary>Copies share one buffer, as they share the native memory in Unity.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_Buffer;
        public NativeArray(int length, Allocator allocator) { m_Buffer = new T[length]; }
        public bool IsCreated => m_Buffer != null;
        public int Length => m_Buffer?.Length ?? 0;
        public T this[int index] { get => m_Buffer[index]; set => m_Buffer[index] = value; }
        /// <summary>
        /// Only this copy loses the buffer, so other copies can still read and write it, whereas
        /// Unity frees the memory for every copy.
        /// </summary>
        public void Dispose() { m_Buffer = null; }
    }

    public struct NativeList<T> : IDisposable where T : unmanaged
    {
        List<T> m_List;
        public NativeList(Allocator allocator) { m_List = new List<T>(); }
        public bool IsCreated => m_List != null;
        public int Length => m_List.Count;
        public T this[int index] => m_List[index];
        public void Add(in T value) => m_List.Add(value);
        public void Clear() => m_List.Clear();
        public void Dispose() { m_List = null; }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute { }
}

namespace Unity.Burst.Intrinsics
{
    public static class X86
    {
        public static class Sse
        {
            public static bool IsSseSupported => System.Runtime.Intrinsics.X86.Sse.IsSupported;
        }
    }
}
