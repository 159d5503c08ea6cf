// Stand-in of the host SDK (not the host's code): base class of entities that carry, besides their typed
// properties, values of columns registered at run time (dynamic properties), kept by column name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Thermo.Magellan.EntityDataFramework
{
    public partial class DynamicEntity
    {
        /// <summary>Values of the run-time (dynamic) columns, by column name.</summary>
        public EntityAdditionalValues AdditionalValues { get; } = new EntityAdditionalValues();

        /// <summary>The value of a column by name (the code also asks by display name, e.g. "apQuant Confidence" for
        /// the column named apQuantConfidence): a dynamic column, else a typed property of that name.</summary>
        public bool TryGetValue(string name, out object value)
        {
            if (AdditionalValues.Values.TryGetValue(name, out value) ||
                AdditionalValues.Values.TryGetValue(PropertyAccessor.MakeName(new PropertyDescription { DisplayName = name }, null), out value))
                return true;
            var property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(this);
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>Sets the value of a dynamic column (used by the store and by the host's own writers).</summary>
        public void SetValue(string name, object value) => AdditionalValues.Values[name] = value;

        /// <summary>The key values of this item (the properties marked with EntityId, in order).</summary>
        public object[] GetIDs() => EntityTypeInfo.Get(GetType()).GetKey(this);
    }

    /// <summary>The dynamic column values of one entity item.</summary>
    public partial class EntityAdditionalValues
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public IEnumerable<string> PropertyNames => Values.Keys.ToList();
    }

    /// <summary>Reflection facts of one entity class: key properties and typed columns.</summary>
    internal sealed partial class EntityTypeInfo
    {
        static readonly Dictionary<Type, EntityTypeInfo> Cache = new Dictionary<Type, EntityTypeInfo>();
        public readonly Type Type;
        public readonly PropertyInfo[] KeyProperties;

        EntityTypeInfo(Type type)
        {
            Type = type;
            KeyProperties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new { p, a = p.GetCustomAttribute<EntityIdAttribute>(true) })
                .Where(x => x.a != null).OrderBy(x => x.a.Order).Select(x => x.p).ToArray();
        }

        public static EntityTypeInfo Get(Type type)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out var info))
                    Cache[type] = info = new EntityTypeInfo(type);
                return info;
            }
        }

        public object[] GetKey(object item) => KeyProperties.Select(p => p.GetValue(item)).ToArray();

        /// <summary>A text form of key values, used as dictionary key (numbers of different types compare equal).</summary>
        public static string KeyString(IEnumerable<object> values) =>
            string.Join("|", values.Select(v => v is IConvertible c && !(v is string) ? Convert.ToString(c, System.Globalization.CultureInfo.InvariantCulture) : v?.ToString()));
    }
}
