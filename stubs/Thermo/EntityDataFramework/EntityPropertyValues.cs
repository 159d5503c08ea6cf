// Stand-in of the host SDK (not the host's code): a batch of column values for entity items, written by
// IEntityDataService.UpdateItems.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.EntityDataFramework
{
    public abstract partial class EntityPropertyValues
    {
        /// <summary>Adds the values (one per accessor, in order) for an item.</summary>
        public abstract void Add(object item, params object[] values);
        internal abstract IEnumerable<Tuple<object, PropertyAccessor, object>> Entries { get; }
        internal abstract Type EntityType { get; }
    }

    public partial class EntityPropertyValues<T> : EntityPropertyValues
    {
        readonly PropertyAccessor<T>[] _accessors;
        readonly List<Tuple<T, object[]>> _items = new List<Tuple<T, object[]>>();

        public EntityPropertyValues(IEntityDataService entityDataService, params PropertyAccessor<T>[] accessors)
        {
            _accessors = accessors;
        }

        public void Add(T item, params object[] values)
        {
            if (values.Length != _accessors.Length)
                throw new ArgumentException($"{_accessors.Length} values expected, {values.Length} given");
            _items.Add(Tuple.Create(item, values));
        }

        public override void Add(object item, params object[] values) => Add((T)item, values);

        internal override Type EntityType => typeof(T);

        internal override IEnumerable<Tuple<object, PropertyAccessor, object>> Entries =>
            _items.SelectMany(i => _accessors.Select((a, n) => Tuple.Create((object)i.Item1, (PropertyAccessor)a, i.Item2[n])));
    }
}
