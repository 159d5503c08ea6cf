// Stand-in of the host SDK (not the host's code): a plain in-memory entity store. Items are kept per entity
// type and keyed by their EntityId properties; dynamic columns live in the items' additional values;
// connections are kept per pair of entity types (both directions), with optional connection properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Thermo.Magellan.EntityDataFramework.ReportFile;

namespace Thermo.Magellan.EntityDataFramework
{
    /// <summary>One entity table: its items (in insertion order) and its registered columns.</summary>
    public partial class EntityTable
    {
        internal readonly Type Type;
        internal readonly EntityTypeInfo Info;
        internal readonly List<PropertyAccessor> Typed;
        internal readonly List<PropertyAccessor> Dynamic = new List<PropertyAccessor>();
        internal readonly Dictionary<string, object> Items = new Dictionary<string, object>();
        internal readonly List<string> Order = new List<string>();
        internal int LastId;
        public int ProcessingNodeNumber { get; internal set; }
        public bool Registered { get; internal set; }

        internal EntityTable(Type type)
        {
            Type = type;
            Info = EntityTypeInfo.Get(type);
            var accessorType = typeof(PropertyAccessor<>).MakeGenericType(type);
            var ctor = accessorType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(PropertyInfo) }, null);
            Typed = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<EntityPropertyAttribute>(true) != null || p.GetCustomAttribute<EntityIdAttribute>(true) != null)
                .Select(p => (PropertyAccessor)ctor.Invoke(new object[] { p })).ToList();
        }

        public string Name => Type.Name;
        public IEnumerable<PropertyAccessor> GetProperties() => Typed.Concat(Dynamic).ToList();

        internal string KeyOf(object item) => EntityTypeInfo.KeyString(Info.GetKey(item));
        internal IEnumerable<object> All() => Order.Select(k => Items[k]);

        /// <summary>The numeric id of an item: the last int key property.</summary>
        internal int IdOf(object item)
        {
            var p = Info.KeyProperties.LastOrDefault(k => k.PropertyType == typeof(int) || k.PropertyType == typeof(long));
            return p == null ? 0 : Convert.ToInt32(p.GetValue(item));
        }
    }

    public partial class MemoryEntityDataService : IEntityDataService
    {
        readonly object _lock = new object();
        readonly Dictionary<Type, EntityTable> _tables = new Dictionary<Type, EntityTable>();
        /// <summary>(from type, to type) → from key → (to key, connection properties).</summary>
        readonly Dictionary<Tuple<Type, Type>, Dictionary<string, List<Tuple<string, ConnectionProperties>>>> _connections =
            new Dictionary<Tuple<Type, Type>, Dictionary<string, List<Tuple<string, ConnectionProperties>>>>();

        public MemoryEntityDataService(string reportFileName = "report")
        {
            ReportFile = new MemoryReportFile(reportFileName);
        }

        public IReportFile ReportFile { get; }
        public EntityItemReader CreateEntityItemReader() => new EntityItemReader(this);

        internal EntityTable Table(Type type, bool create = true)
        {
            lock (_lock)
            {
                if (!_tables.TryGetValue(type, out var t) && create)
                    _tables[type] = t = new EntityTable(type);
                return t;
            }
        }

        public bool ContainsEntity<T>() where T : class { lock (_lock) return _tables.TryGetValue(typeof(T), out var t) && t.Registered; }

        public void RegisterEntity<T>(int processingNodeNumber) where T : class
        {
            var t = Table(typeof(T));
            t.Registered = true;
            t.ProcessingNodeNumber = processingNodeNumber;
        }

        public void CreateIndex<T>() where T : class { Table(typeof(T)); }
        public EntityTable GetEntity<T>() where T : class => Table(typeof(T));

        public int NextId<T>() where T : class
        {
            var t = Table(typeof(T));
            lock (_lock) return ++t.LastId;
        }

        public IEnumerable<PropertyAccessor<T>> GetProperties<T>() where T : class
        {
            lock (_lock) return Table(typeof(T)).GetProperties().Cast<PropertyAccessor<T>>().ToList();
        }

        public PropertyAccessor<T> GetProperty<T, TValue>(Expression<Func<T, TValue>> property) where T : class
        {
            var body = property.Body is UnaryExpression u ? u.Operand : property.Body;
            var name = ((MemberExpression)body).Member.Name;
            return GetProperties<T>().First(p => p.Name == name);
        }

        public void RegisterProperty<T>(int processingNodeId, PropertyAccessor<T> property) where T : class
        {
            var t = Table(typeof(T));
            lock (_lock)
            {
                // A node run again on the result (reprocessing) registers its columns again: the column is kept
                // (its values stay), the new accessor takes the old one's place.
                var again = t.Dynamic.FindIndex(p => p.Name == property.Name && p.ValueType == property.ValueType);
                if (again >= 0)
                {
                    t.Dynamic[again] = property;
                    return;
                }
                if (t.GetProperties().Any(p => p.Name == property.Name))
                    throw new InvalidOperationException($"{typeof(T).Name} already has a column named {property.Name}");
                t.Dynamic.Add(property);
            }
        }

        public void RegisterProperties<T>(int processingNodeId, params PropertyAccessor<T>[] properties) where T : class
        {
            foreach (var p in properties)
                RegisterProperty(processingNodeId, p);
        }

        public void InsertItems<T>(IEnumerable<T> items) where T : class
        {
            var t = Table(typeof(T));
            lock (_lock)
            {
                t.Registered = true;
                foreach (var item in items)
                {
                    var key = t.KeyOf(item);
                    if (t.Items.ContainsKey(key))
                        throw new InvalidOperationException($"{typeof(T).Name}: an item with the key {key} exists already");
                    t.Items[key] = item;
                    t.Order.Add(key);
                    t.LastId = Math.Max(t.LastId, t.IdOf(item));
                }
            }
        }

        public void UpdateItems<T>(IEnumerable<T> items) where T : class
        {
            var t = Table(typeof(T));
            lock (_lock)
                foreach (var item in items)
                {
                    var key = t.KeyOf(item);
                    var stored = Find(t, key);
                    if (!ReferenceEquals(stored, item))
                    {
                        foreach (var p in t.Typed)
                            p.SetValue(stored, p.GetValue(item));
                        foreach (var p in t.Dynamic)
                            p.SetValue(stored, p.GetValue(item));
                    }
                }
        }

        public void UpdateItems<T>(EntityPropertyValues<T> values) where T : class => UpdateItems((EntityPropertyValues)values);

        public void UpdateItems(EntityPropertyValues values)
        {
            var t = Table(values.EntityType);
            lock (_lock)
                foreach (var e in values.Entries)
                    e.Item2.SetValue(Find(t, t.KeyOf(e.Item1)), e.Item3);
        }

        public void UpdateItems<T>(IEnumerable<PropertyAccessor<T>> properties, IEnumerable<Tuple<object[], object[]>> keysAndValues) where T : class
        {
            var t = Table(typeof(T));
            var accessors = properties.ToList();
            lock (_lock)
                foreach (var kv in keysAndValues)
                {
                    var stored = Find(t, EntityTypeInfo.KeyString(kv.Item1));
                    for (var i = 0; i < accessors.Count; i++)
                        accessors[i].SetValue(stored, kv.Item2[i]);
                }
        }

        public void RemoveItems<T>(IEnumerable<T> items) where T : class
        {
            var t = Table(typeof(T));
            lock (_lock)
                foreach (var key in items.Select(i => t.KeyOf(i)).ToList())
                    if (t.Items.Remove(key))
                        t.Order.Remove(key);
        }

        static object Find(EntityTable t, string key)
        {
            if (!t.Items.TryGetValue(key, out var stored))
                throw new KeyNotFoundException($"{t.Name}: no item with the key {key}");
            return stored;
        }

        // ---- connections ----

        public void RegisterEntityConnection<T1, T2>(int processingNodeNumber) where T1 : class where T2 : class
        {
            lock (_lock)
            {
                Links(typeof(T1), typeof(T2));
                Links(typeof(T2), typeof(T1));
            }
        }

        Dictionary<string, List<Tuple<string, ConnectionProperties>>> Links(Type from, Type to)
        {
            var k = Tuple.Create(from, to);
            if (!_connections.TryGetValue(k, out var d))
                _connections[k] = d = new Dictionary<string, List<Tuple<string, ConnectionProperties>>>();
            return d;
        }

        void AddLink(Type from, string fromKey, Type to, string toKey, ConnectionProperties props)
        {
            var d = Links(from, to);
            if (!d.TryGetValue(fromKey, out var list))
                d[fromKey] = list = new List<Tuple<string, ConnectionProperties>>();
            if (!list.Any(x => x.Item1 == toKey))
                list.Add(Tuple.Create(toKey, props));
        }

        /// <summary>Connects two stored items (both directions), with optional connection properties.</summary>
        public void Connect(object a, object b, IDictionary<string, object> connectionProperties = null)
        {
            var props = new ConnectionProperties(connectionProperties);
            lock (_lock)
            {
                var ka = Table(a.GetType()).KeyOf(a);
                var kb = Table(b.GetType()).KeyOf(b);
                AddLink(a.GetType(), ka, b.GetType(), kb, props);
                AddLink(b.GetType(), kb, a.GetType(), ka, props);
            }
        }

        public void ConnectItems<T1, T2>(IEnumerable<EntityConnectionItemList<T1, T2>> connections) where T1 : class where T2 : class
        {
            var t1 = Table(typeof(T1));
            lock (_lock)
                foreach (var c in connections)
                {
                    var ka = t1.KeyOf(c.Item);
                    foreach (var target in c.TargetKeys)
                    {
                        var kb = EntityTypeInfo.KeyString(target);
                        var props = new ConnectionProperties();
                        AddLink(typeof(T1), ka, typeof(T2), kb, props);
                        AddLink(typeof(T2), kb, typeof(T1), ka, props);
                    }
                }
        }

        public void ConnectAllHierarchicalEntityItems<T1, T2, T3>(int processingNodeNumber) where T1 : class where T2 : class where T3 : class
        {
            lock (_lock)
            {
                var oneTwo = Links(typeof(T1), typeof(T2));
                var twoThree = Links(typeof(T2), typeof(T3));
                foreach (var a in oneTwo.ToList())
                    foreach (var b in a.Value.ToList())
                        if (twoThree.TryGetValue(b.Item1, out var cs))
                            foreach (var c in cs.ToList())
                            {
                                AddLink(typeof(T1), a.Key, typeof(T3), c.Item1, new ConnectionProperties());
                                AddLink(typeof(T3), c.Item1, typeof(T1), a.Key, new ConnectionProperties());
                            }
            }
        }

        /// <summary>The items of type TTo connected to the item with the given key, with the connection properties.</summary>
        internal List<Tuple<object, ConnectionProperties>> Connected(Type from, string fromKey, Type to)
        {
            lock (_lock)
            {
                var target = Table(to);
                if (!_connections.TryGetValue(Tuple.Create(from, to), out var d) || !d.TryGetValue(fromKey, out var list))
                    return new List<Tuple<object, ConnectionProperties>>();
                return list.Where(x => target.Items.ContainsKey(x.Item1))
                    .Select(x => Tuple.Create(target.Items[x.Item1], x.Item2)).ToList();
            }
        }

        internal object ReadByKey(Type type, object[] key)
        {
            lock (_lock)
                return Table(type).Items.TryGetValue(EntityTypeInfo.KeyString(key), out var item) ? item : null;
        }

        internal List<object> ReadAll(Type type)
        {
            lock (_lock) return Table(type).All().ToList();
        }
    }
}
