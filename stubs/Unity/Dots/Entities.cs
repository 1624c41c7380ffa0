// Stand-in for Unity.Entities: Entity, dynamic buffers and SystemBase as the game's systems use them; the entity world itself is not here yet.
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    public struct Entity
    {
        public int Index;
        public int Version;
    }

    public interface IBufferElementData { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Assembly, Inherited = true)]
    public sealed class DisableAutoCreationAttribute : Attribute { }

    public sealed class World { }

    public abstract class SystemBase
    {
        protected abstract void OnUpdate();
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData
            => throw new NotImplementedException();
    }

    public struct BufferLookup<T> where T : unmanaged, IBufferElementData
    {
        public DynamicBuffer<T> this[Entity entity] => throw new NotImplementedException();
    }

    public struct DynamicBuffer<T> where T : unmanaged
    {
        readonly List<T> _items;
        internal DynamicBuffer(List<T> items) { _items = items; }

        public T this[int index] => _items[index];
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Insert(int index, T elem) => _items.Insert(index, elem);
    }
}
