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

        public World(string name) { Name = name; EntityManager = new EntityManager(); }

        public string Name { get; }
        public EntityManager EntityManager { get; }

        public T CreateSystemManaged<T>() where T : SystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            return system;
        }

        public void DestroySystemManaged(SystemBase system) { _systems.Remove(system); system.World = null; }
        public void Dispose() { foreach (SystemBase system in _systems) system.World = null; _systems.Clear(); EntityManager.Clear(); }
    }

    public sealed class EntityManager
    {
        readonly Dictionary<Type, object> _buffers = new Dictionary<Type, object>();
        readonly List<int> _versions = new List<int>();

        public Entity CreateEntity() { _versions.Add(1); return new Entity { Index = _versions.Count - 1, Version = 1 }; }
        public bool Exists(Entity entity) => (uint)entity.Index < (uint)_versions.Count && _versions[entity.Index] == entity.Version;

        public void DestroyEntity(Entity entity)
        {
            Check(entity);
            _versions[entity.Index]++;
            foreach (object store in _buffers.Values) ((IStore)store).Remove(entity.Index);
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : unmanaged, IBufferElementData
        {
            Check(entity);
            Dictionary<int, List<T>> store = Store<T>();
            store[entity.Index] = new List<T>();
            return new DynamicBuffer<T>(store[entity.Index]);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : unmanaged, IBufferElementData
        {
            Check(entity);
            return Store<T>().TryGetValue(entity.Index, out List<T> items) ? new DynamicBuffer<T>(items)
                : throw new ArgumentException($"A component with type:{typeof(T).Name} has not been added to the entity.");
        }

        internal Dictionary<int, List<T>> Store<T>() where T : unmanaged
        {
            if (!_buffers.TryGetValue(typeof(T), out object store)) _buffers[typeof(T)] = store = new BufferStore<T>();
            return (BufferStore<T>)store;
        }

        internal void Clear() { _buffers.Clear(); _versions.Clear(); }
        void Check(Entity entity) { if (!Exists(entity)) throw new ArgumentException("The entity does not exist."); }

        interface IStore { void Remove(int index); }
        sealed class BufferStore<T> : Dictionary<int, List<T>>, IStore { void IStore.Remove(int index) => Remove(index); }
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }
        protected abstract void OnUpdate();
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : unmanaged, IBufferElementData
            => new BufferLookup<T>(World.EntityManager);
    }

    public struct BufferLookup<T> where T : unmanaged, IBufferElementData
    {
        readonly EntityManager _entities;
        internal BufferLookup(EntityManager entities) { _entities = entities; }

        public DynamicBuffer<T> this[Entity entity] => _entities.GetBuffer<T>(entity);
    }

    public struct DynamicBuffer<T> where T : unmanaged
    {
        readonly List<T> _items;
        internal DynamicBuffer(List<T> items) { _items = items; }

        public int Length => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Add(T elem) { _items.Add(elem); return _items.Count - 1; }
        public void Insert(int index, T elem) => _items.Insert(index, elem);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void RemoveRange(int index, int count) => _items.RemoveRange(index, count);
        public void Clear() => _items.Clear();
    }
}
