// Stand-in of Unity's collections and jobs (Unity.Collections NativeArray/Allocator, Unity.Jobs JobHandle):
// a NativeArray here is a plain managed array, and a job handle is work already done.
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        public NativeArray(T[] array, Allocator allocator)
        {
            items = (T[])array.Clone();
        }

        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public bool IsCreated => items != null;

        public int Length => items == null ? 0 : items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void CopyTo(T[] array) => Array.Copy(items, array, Length);

        public T[] ToArray() => items == null ? new T[0] : (T[])items.Clone();

        public void Dispose() => items = null;
    }
}

namespace Unity.Jobs
{
    /// <summary>Jobs run at once here, so Complete has nothing left to wait for.</summary>
    public struct JobHandle
    {
        public void Complete() { }
    }
}
