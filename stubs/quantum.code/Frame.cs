// Stands in for Photon Quantum's frame API (quantum.core/quantum.code): entity refs and a frame that
// stores components per entity, with the filters and lookups the game code and the runtime call.
// No simulation runs here: a frame only holds what was Set on it and the assets added to it, and has no list heap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Collections;

namespace Quantum
{
    public struct EntityRef
    {
        public int Index;
        public int Version;

        public static EntityRef None => default(EntityRef);
        public bool IsValid => Version > 0;
    }

    public struct PlayerRef
    {
        public int Index;
    }

    /// <summary>A set of component types a filter excludes or requires.</summary>
    public struct ComponentSet { }

    public abstract class FrameBase : DeterministicFrame
    {
        public DeterministicSessionConfig SessionConfig = new DeterministicSessionConfig();
    }

    public unsafe class Frame : FrameBase
    {
        // One unmanaged block per component, so filters can hand out stable pointers as Quantum does.
        readonly Dictionary<Type, Dictionary<EntityRef, IntPtr>> _components = new Dictionary<Type, Dictionary<EntityRef, IntPtr>>();
        // Assets by their reference (an asset-ref struct, compared by value).
        readonly Dictionary<object, object> _assets = new Dictionary<object, object>();

        /// <summary>
        /// An entity counts as existing here only while it holds at least one component, and its
        /// Version is not checked, unlike Quantum, where an entity exists from its creation until
        /// it is destroyed.
        /// </summary>
        public bool Exists(EntityRef entity) => _components.Values.Any(c => c.ContainsKey(entity));

        public void Set<T>(EntityRef entity, T component) where T : unmanaged
        {
            if (!_components.TryGetValue(typeof(T), out var byEntity)) _components[typeof(T)] = byEntity = new Dictionary<EntityRef, IntPtr>();
            if (!byEntity.TryGetValue(entity, out var block)) byEntity[entity] = block = Marshal.AllocHGlobal(sizeof(T));
            *(T*)block = component;
        }

        public bool TryGet<T>(EntityRef entity, out T component) where T : unmanaged
        {
            T* p = Pointer<T>(entity);
            component = p != null ? *p : default(T);
            return p != null;
        }

        internal T* Pointer<T>(EntityRef entity) where T : unmanaged
            => _components.TryGetValue(typeof(T), out var byEntity) && byEntity.TryGetValue(entity, out var block) ? (T*)block : null;

        internal EntityRef[] With<T>() where T : unmanaged
            => _components.TryGetValue(typeof(T), out var byEntity) ? byEntity.Keys.ToArray() : new EntityRef[0];

        /// <summary>
        /// The without and any sets are ignored here, so the filter yields every entity that has
        /// T0, unlike Quantum, whose filters apply them.
        /// </summary>
        public ComponentFilter<T0> Filter<T0>(ComponentSet without = default(ComponentSet), ComponentSet any = default(ComponentSet)) where T0 : unmanaged
            => new ComponentFilter<T0>(this);

        /// <summary>
        /// This filter also ignores the without and any sets, unlike Quantum, and visits only the
        /// entities that hold both T0 and T1.
        /// </summary>
        public ComponentFilter<T0, T1> Filter<T0, T1>(ComponentSet without = default(ComponentSet), ComponentSet any = default(ComponentSet)) where T0 : unmanaged where T1 : unmanaged
            => new ComponentFilter<T0, T1>(this);

        /// <summary>Adds an asset to the frame's asset database under its reference.</summary>
        public void AddAsset(object assetRef, object asset) { _assets[assetRef] = asset; }

        public bool TryFindAsset<TRef, TAsset>(TRef assetRef, out TAsset asset) where TAsset : class
        {
            asset = _assets.TryGetValue(assetRef, out object found) ? found as TAsset : null;
            return asset != null;
        }

        /// <summary>
        /// No list is ever resolved in this stub, and the result is always false with an empty
        /// list, unlike Quantum, which resolves the pointer to a list on the frame heap.
        /// </summary>
        public bool TryResolveList<T>(QListPtr<T> ptr, out QList<T> list) where T : unmanaged
        {
            list = default(QList<T>);
            return false;
        }
    }

    public struct ComponentFilter<T0> where T0 : unmanaged
    {
        readonly Frame _frame;
        readonly EntityRef[] _entities;
        int _next;

        internal ComponentFilter(Frame frame) { _frame = frame; _entities = frame.With<T0>(); _next = 0; }

        public bool Next(out EntityRef entity, out T0 component0)
        {
            while (_entities != null && _next < _entities.Length)
            {
                entity = _entities[_next++];
                if (_frame.TryGet(entity, out component0)) return true;
            }
            entity = default(EntityRef);
            component0 = default(T0);
            return false;
        }
    }

    public unsafe struct ComponentFilter<T0, T1> where T0 : unmanaged where T1 : unmanaged
    {
        readonly Frame _frame;
        readonly EntityRef[] _entities;
        int _next;

        internal ComponentFilter(Frame frame) { _frame = frame; _entities = frame.With<T0>(); _next = 0; }

        public bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1)
        {
            while (_entities != null && _next < _entities.Length)
            {
                entity = _entities[_next++];
                component0 = _frame.Pointer<T0>(entity);
                component1 = _frame.Pointer<T1>(entity);
                if (component0 != null && component1 != null) return true;
            }
            entity = default(EntityRef);
            component0 = null;
            component1 = null;
            return false;
        }
    }

    public static class EntityUtils
    {
        public static unsafe bool TryGetTransform(Frame frame, EntityRef entity, out Transform2D* transform)
            => (transform = frame.Pointer<Transform2D>(entity)) != null;

        public static unsafe bool TryGetGameEntity(Frame frame, EntityRef entity, out GameEntity* gameEntity)
            => (gameEntity = frame.Pointer<GameEntity>(entity)) != null;
    }
}

namespace Quantum.Collections
{
    /// <summary>Reference to a list on the frame heap.</summary>
    public struct QListPtr<T> where T : unmanaged
    {
        public int Ptr;
    }

    public struct QList<T> where T : unmanaged
    {
        readonly T[] _items;

        public int Count => _items != null ? _items.Length : 0;
        public T this[int index] => _items[index];
    }
}
