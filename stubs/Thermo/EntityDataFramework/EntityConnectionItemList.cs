// Stand-in of the host SDK (not the host's code): connections from one item to items of another entity table.
using System.Collections.Generic;

namespace Thermo.Magellan.EntityDataFramework
{
    public partial class EntityConnectionItemList<T1, T2> where T1 : class where T2 : class
    {
        internal readonly List<object[]> TargetKeys = new List<object[]>();

        public EntityConnectionItemList(T1 item, int capacity = 1)
        {
            Item = item;
        }

        public T1 Item { get; }

        /// <summary>Connects to the T2 item with these key values.</summary>
        public void AddConnection(params object[] keyValues) => TargetKeys.Add(keyValues);

        public void AddConnection(T2 item) => TargetKeys.Add(EntityTypeInfo.Get(item.GetType()).GetKey(item));
    }

    /// <summary>Values stored on a connection (e.g. the position of a modification on a peptide).</summary>
    public partial class ConnectionProperties
    {
        readonly Dictionary<string, object> _values;
        public ConnectionProperties(IDictionary<string, object> values = null)
        {
            _values = values == null ? new Dictionary<string, object>() : new Dictionary<string, object>(values);
        }
        public object GetValue(string name) => _values.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>An item read together with the properties of the connection it was reached through.</summary>
    public partial class ConnectedEntityItem<T>
    {
        public ConnectedEntityItem(T item, ConnectionProperties properties)
        {
            EntityItem = item;
            ConnectionProperties = properties;
        }
        public T EntityItem { get; }
        public ConnectionProperties ConnectionProperties { get; }
    }

    /// <summary>Which columns to read (the in-memory store always reads whole items).</summary>
    public partial class ReaderSettings
    {
        public IList<string> PropertyNames { get; private set; }
        public static ReaderSettings Create(object a, object b, IEnumerable<string> propertyNames, object c)
            => new ReaderSettings { PropertyNames = propertyNames == null ? null : new List<string>(propertyNames) };
        public static ReaderSettings CreateForProperties(params string[] propertyNames)
            => new ReaderSettings { PropertyNames = propertyNames };
    }
}
