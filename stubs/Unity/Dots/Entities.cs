// Stand-in for Unity.Entities: worlds holding entities with dynamic buffers, and managed systems reading them through buffer lookups.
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

    public sealed class World : IDisposable
    {
        readonly List<SystemBase> _systems = new List<SystemBase>();

        /// <summary>
        /// The name argument is ignored, whereas Unity's World keeps it as its Name.
        /// </summary>
        public World(string name) { EntityManager = new EntityManager(); }

        public EntityManager EntityManager { get; }

        /// <summary>
        /// This only constructs the system and sets its World; Unity's CreateSystemManaged also
        /// runs the system's OnCreate.
        /// </summary>
        public T CreateSystemManaged<T>() where T : SystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            return system;
        }

        public void Dispose() { foreach (SystemBase system in _systems) system.World = null; _systems.Clear(); EntityManager.Clear(); }
    }

    public sealed class EntityManager
    {
        readonly Dictionary<Type, object> _stores = new Dictionary<Type, object>();
        readonly List<int> _versions = new List<int>();

        public Entity CreateEntity() { _versions.Add(1); return new Entity { Index = _versions.Count - 1, Version = 1 }; }
        bool Exists(Entity entity) => (uint)entity.Index < (uint)_versions.Count && _versions[entity.Index] == entity.Version;

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData
        {
            Check(entity);
            List<List<T>> store = Store<T>();
            while (store.Count <= entity.Index) store.Add(null);
            return new DynamicBuffer<T>(store[entity.Index] = new List<T>());
        }

        /// <summary>
        /// isReadOnly is ignored, so writes succeed, whereas Unity's read-only buffer rejects them
        /// under its safety checks.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : unmanaged, IBufferElementData
        {
            Check(entity);
            return Buffer(Store<T>(), entity);
        }

        internal static DynamicBuffer<T> Buffer<T>(List<List<T>> store, Entity entity) where T : unmanaged
            => new DynamicBuffer<T>((uint)entity.Index < (uint)store.Count ? store[entity.Index] ?? Missing<T>() : Missing<T>());
        static List<T> Missing<T>() => throw new ArgumentException($"A component with type:{typeof(T).Name} has not been added to the entity.");

        internal List<List<T>> Store<T>() where T : unmanaged
        {
            if (!_stores.TryGetValue(typeof(T), out object store)) _stores[typeof(T)] = store = new List<List<T>>();
            return (List<List<T>>)store;
        }

        internal void Clear() { _stores.Clear(); _versions.Clear(); }
        void Check(Entity entity) { if (!Exists(entity)) throw new ArgumentException("The entity does not exist."); }
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }
        protected abstract void OnUpdate();
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData
            => new BufferLookup<T>(World.EntityManager.Store<T>());
    }

    public struct BufferLookup<T> where T : unmanaged, IBufferElementData
    {
        readonly List<List<T>> _buffers;
        internal BufferLookup(List<List<T>> buffers) { _buffers = buffers; }

        public DynamicBuffer<T> this[Entity entity] => EntityManager.Buffer(_buffers, entity);
    }

    public struct DynamicBuffer<T> where T : unmanaged
    {
        readonly List<T> _items;
        internal DynamicBuffer(List<T> items) { _items = items; }

        public int Length => _items.Count;
        /// <summary>
        /// The indexer is read-only here, but Unity's DynamicBuffer indexer also has a setter.
        /// </summary>
        public T this[int index] => _items[index];
        public int Add(T elem) { _items.Add(elem); return _items.Count - 1; }
        public void Insert(int index, T elem) => _items.Insert(index, elem);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void RemoveRange(int index, int count) => _items.RemoveRange(index, count);
        public void Clear() => _items.Clear();
    }
}
