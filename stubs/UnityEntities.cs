// Stand-in for Unity's entity system, job handles and native arrays (Unity.Entities, Unity.Jobs,
// Unity.Collections): one default world whose systems the player loop updates once a frame, an
// entity manager that records which component types each entity has, and arrays over managed
// memory. Not Unity's code; written from what the plugin and the other stand-ins call.
using System;
using System.Collections.Generic;
using Unity.Jobs;
using UnityEngine;

namespace Unity.Jobs
{
    // every job here runs at once, so a handle is always complete
    public struct JobHandle
    {
        public void Complete() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Persistent }

    public enum NativeArrayOptions { UninitializedMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options)
        {
            items = new T[length];
        }

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Dispose()
        {
            if (items == null) throw new ObjectDisposedException("NativeArray");
            items = null;
        }
    }
}

namespace Unity.Entities
{
    public struct Entity
    {
        public int Index;
    }

    public class EntityManager
    {
        readonly Dictionary<int, HashSet<Type>> components = new Dictionary<int, HashSet<Type>>();
        int nextindex;

        public Entity CreateEntity()
        {
            Entity e = new Entity { Index = ++nextindex };
            components[e.Index] = new HashSet<Type>();
            return e;
        }

        public bool HasComponent<T>(Entity entity) => components.TryGetValue(entity.Index, out HashSet<Type> set) && set.Contains(typeof(T));
        public void AddComponent<T>(Entity entity) { components[entity.Index].Add(typeof(T)); }
        public void RemoveComponent<T>(Entity entity) { components[entity.Index].Remove(typeof(T)); }
    }

    public abstract class ScriptBehaviourManager
    {
        internal abstract void update();
    }

    public abstract class ComponentSystem : ScriptBehaviourManager
    {
        protected abstract void OnUpdate();
        internal override void update() { OnUpdate(); }
    }

    public abstract class JobComponentSystem : ScriptBehaviourManager
    {
        protected abstract JobHandle OnUpdate(JobHandle inputDeps);
        internal override void update() { OnUpdate(default).Complete(); }
    }

    public class World
    {
        // the default world, there from the start
        public static World Active { get; } = new World();

        readonly List<ScriptBehaviourManager> managers = new List<ScriptBehaviourManager>();

        public EntityManager EntityManager { get; } = new EntityManager();

        public T GetOrCreateManager<T>() where T : ScriptBehaviourManager, new()
        {
            foreach (ScriptBehaviourManager m in managers) if (m is T found) return found;
            T made = new T();
            managers.Add(made);
            return made;
        }

        internal void update()
        {
            foreach (ScriptBehaviourManager m in managers.ToArray()) m.update();
        }
    }

    // gives its game object an entity in the default world
    public class GameObjectEntity : MonoBehaviour
    {
        public EntityManager EntityManager { get; private set; }
        public Entity Entity { get; private set; }

        void Awake()
        {
            EntityManager = World.Active.EntityManager;
            Entity = EntityManager.CreateEntity();
        }
    }
}
