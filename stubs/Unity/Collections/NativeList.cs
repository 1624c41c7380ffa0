// Stand-in for Unity.Collections.NativeList<T> and NativeSortExtension: a growable list over managed memory whose copies share one state.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeList<T> : IDisposable where T : unmanaged
    {
        sealed class State { public T[] Items; public int Length; }
        State _state;

        public NativeList(int initialCapacity, Allocator allocator) { _state = new State { Items = new T[Math.Max(1, initialCapacity)] }; }

        public bool IsCreated => _state != null;
        public int Length => _state.Length;
        public T this[int index] => (uint)index < (uint)_state.Length ? _state.Items[index]
            : throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{_state.Length}' Length.");

        public void Add(in T value)
        {
            if (_state.Length == _state.Items.Length) Array.Resize(ref _state.Items, _state.Length * 2);
            _state.Items[_state.Length++] = value;
        }

        public void Clear() => _state.Length = 0;
        public NativeArray<T> AsArray() => new NativeArray<T>(_state.Items, _state.Length);
        public void Dispose() => _state = null;
        internal void SortBy(IComparer<T> comparer) => Array.Sort(_state.Items, 0, _state.Length, comparer);
    }

    public static class NativeSortExtension
    {
        public static void Sort<T>(this NativeList<T> list) where T : unmanaged, IComparable<T> => list.SortBy(Comparer<T>.Default);
        public static void Sort<T, U>(this NativeList<T> list, U comp) where T : unmanaged where U : IComparer<T> => list.SortBy(comp);
    }
}
