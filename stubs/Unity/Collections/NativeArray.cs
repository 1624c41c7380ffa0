// Stand-in for Unity.Collections.NativeArray<T>, Allocator and [ReadOnly]: a fixed-length array over managed memory, shared by its copies.
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2, Persistent = 4 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] _items;
        int _length;

        public NativeArray(int length, Allocator allocator) : this(new T[length], length) { }
        public NativeArray(T[] array, Allocator allocator) : this((T[])array.Clone(), array.Length) { }
        internal NativeArray(T[] items, int length) { _items = items; _length = length; }

        public bool IsCreated => _items != null;
        public int Length => _length;
        public T this[int index]
        {
            get => (uint)index < (uint)_length ? _items[index] : throw Invalid(index);
            set { if ((uint)index < (uint)_length) _items[index] = value; else throw Invalid(index); }
        }
        public T[] ToArray() => Items.AsSpan(0, _length).ToArray();
        public void Dispose() { _items = null; _length = 0; }

        T[] Items => _items ?? throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
        Exception Invalid(int index) => _items == null ? new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it")
            : new IndexOutOfRangeException($"Index {index} is out of range of '{_length}' Length.");
    }
}
