// Stand-in of the host SDK (not the host's code): reads items (and connected items) from the entity store.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.EntityDataFramework
{
    public partial class EntityItemReader
    {
        readonly MemoryEntityDataService _store;

        public EntityItemReader(IEntityDataService store)
        {
            _store = (MemoryEntityDataService)store;
        }

        public IEnumerable<T> ReadAll<T>() where T : class => _store.ReadAll(typeof(T)).Cast<T>();

        public IEnumerable<T> ReadAll<T>(object a, object b, ReaderSettings settings) where T : class => ReadAll<T>();

        /// <summary>The item with these key values, or null.</summary>
        public T Read<T>(object[] ids) where T : class => (T)_store.ReadByKey(typeof(T), ids);

        public T Read<T>(object[] ids, object a, object b) where T : class => Read<T>(ids);

        /// <summary>An item with the items of T2 connected to it.</summary>
        public Tuple<T1, IList<T2>> ReadFlat<T1, T2>(T1 item) where T1 : class where T2 : class
        {
            var key = EntityTypeInfo.KeyString(EntityTypeInfo.Get(typeof(T1)).GetKey(item));
            return Tuple.Create(item, (IList<T2>)_store.Connected(typeof(T1), key, typeof(T2)).Select(x => (T2)x.Item1).ToList());
        }

        public Tuple<T1, IList<T2>> ReadFlat<T1, T2>(object[] ids) where T1 : class where T2 : class
        {
            var item = Read<T1>(ids);
            return item == null ? null : ReadFlat<T1, T2>(item);
        }

        public IEnumerable<Tuple<T1, IList<T2>>> ReadAllFlat<T1, T2>() where T1 : class where T2 : class
            => ReadAll<T1>().Select(ReadFlat<T1, T2>).ToList();

        /// <summary>An item with its connected T2 items, each with its connected T3 items and the connection properties.</summary>
        public Tuple<T1, IEnumerable<Tuple<T2, IEnumerable<ConnectedEntityItem<T3>>>>> ReadHierarchicalWithConnectionProperties<T1, T2, T3>(T1 item)
            where T1 : class where T2 : class where T3 : class
        {
            var children = ReadFlat<T1, T2>(item).Item2.Select(child =>
            {
                var key = EntityTypeInfo.KeyString(EntityTypeInfo.Get(typeof(T2)).GetKey(child));
                var grand = _store.Connected(typeof(T2), key, typeof(T3))
                    .Select(x => new ConnectedEntityItem<T3>((T3)x.Item1, x.Item2)).ToList();
                return Tuple.Create(child, (IEnumerable<ConnectedEntityItem<T3>>)grand);
            }).ToList();
            return Tuple.Create(item, (IEnumerable<Tuple<T2, IEnumerable<ConnectedEntityItem<T3>>>>)children);
        }
    }
}
