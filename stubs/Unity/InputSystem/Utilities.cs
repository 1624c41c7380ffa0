// Stand-in for UnityEngine.InputSystem.Utilities.ReadOnlyArray: a read-only view of an array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _array;
        public ReadOnlyArray(TValue[] array) { _array = array; }
        public int Count => _array?.Length ?? 0;
        /// <summary>
        /// An index outside 0..Count-1 throws IndexOutOfRangeException here, where Unity's
        /// ReadOnlyArray throws ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => _array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
