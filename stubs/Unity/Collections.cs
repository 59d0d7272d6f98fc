/*
 * Stand-in for the Unity.Collections package: NativeArray over a managed array and the Allocator
 * labels it is created with.
 */
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] _items;

        public NativeArray(T[] array, Allocator allocator)
        {
            _items = (T[])array.Clone();
        }

        public T[] ToArray() => (T[])_items.Clone();

        public void Dispose() => _items = null;
    }
}
