// Stand-in of the host SDK (not the host's code): column accessors of entity tables. A typed column reads the
// entity's .NET property; a dynamic column (registered at run time) reads the entity's additional values.
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Thermo.Magellan.EntityDataFramework
{
    public abstract partial class PropertyAccessor
    {
        /// <summary>Column name (property name of a typed column; field name of a dynamic one).</summary>
        public string Name { get; set; }
        public Type EntityType { get; protected set; }
        public Type ValueType { get; protected set; }
        /// <summary>True for columns registered at run time.</summary>
        public bool IsDynamic { get; protected set; }
        public PropertyDescription PropertyDescription { get; set; } = new PropertyDescription();
        public PropertyAccessorOptions Options => new PropertyAccessorOptions { PropertyDescription = PropertyDescription };
        public GridDisplayOptions GridDisplayOptions { get; set; } = new GridDisplayOptions();
        public PlottingOptions PlottingOptions { get; set; } = new PlottingOptions();
        public string SpecialValueTypeName { get; set; }
        public int SpecialValueTypeId { get; set; }

        public abstract object GetValue(object item);
        public abstract void SetValue(object item, object value);

        /// <summary>Column name of a dynamic column: the given field name, else the display name without blanks.</summary>
        internal static string MakeName(PropertyDescription description, string fieldName) =>
            !string.IsNullOrEmpty(fieldName) ? fieldName : Regex.Replace(description.DisplayName ?? "", @"[^A-Za-z0-9_]", "");
    }

    public partial class PropertyAccessorOptions
    {
        public PropertyDescription PropertyDescription { get; set; }
    }

    public partial class PropertyAccessor<T> : PropertyAccessor
    {
        readonly PropertyInfo _property;

        /// <summary>A typed column: reads and writes the .NET property.</summary>
        internal PropertyAccessor(PropertyInfo property)
        {
            _property = property;
            EntityType = typeof(T);
            ValueType = property.PropertyType;
            Name = property.Name;
            var a = property.GetCustomAttribute<EntityPropertyAttribute>(true);
            PropertyDescription = new PropertyDescription
            {
                DisplayName = a?.DisplayName ?? property.Name,
                Description = a?.Description,
                FormatString = a?.FormatString,
                DataPurpose = a?.DataPurpose,
                UniqueId = a?.Guid ?? StableGuid(typeof(T).FullName + "." + property.Name).ToString()
            };
            var g = property.GetCustomAttribute<GridDisplayOptionsAttribute>(true);
            if (g != null)
                GridDisplayOptions = new GridDisplayOptions
                {
                    DataVisibility = g.DataVisibility, VisiblePosition = g.VisiblePosition, ColumnWidth = g.ColumnWidth,
                    TextHAlign = g.TextHAlign, GridCellControlGuid = g.GridCellControlGuid
                };
            var p = property.GetCustomAttribute<PlottingOptionsAttribute>(true);
            if (p != null)
                PlottingOptions = new PlottingOptions { PlotType = p.PlotType };
        }

        /// <summary>A dynamic column: the value lives in the entity's additional values.</summary>
        internal PropertyAccessor(PropertyDescription description, Type valueType, string fieldName)
        {
            EntityType = typeof(T);
            ValueType = valueType;
            IsDynamic = true;
            PropertyDescription = description ?? new PropertyDescription();
            Name = MakeName(PropertyDescription, fieldName);
        }

        public object GetValue(T item) => GetValue((object)item);

        public override object GetValue(object item)
        {
            if (item == null)
                return null;
            if (_property != null)
                return _property.GetValue(item);
            object value = null;
            (item as DynamicEntity)?.AdditionalValues.Values.TryGetValue(Name, out value);
            return value;
        }

        public override void SetValue(object item, object value)
        {
            if (_property != null)
                _property.SetValue(item, value);
            else if (item is DynamicEntity d)
                d.SetValue(Name, value);
            else
                throw new InvalidOperationException($"{typeof(T).Name} cannot hold the dynamic column {Name}");
        }

        static Guid StableGuid(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
        }
    }

    public static partial class PropertyAccessorFactory
    {
        /// <summary>Creates a column to be registered at run time (RegisterProperty) with values of type TValue.</summary>
        public static PropertyAccessor<T> CreateDynamicPropertyAccessor<T, TValue>(PropertyDescription description, string fieldName = null)
            => new PropertyAccessor<T>(description, typeof(TValue), fieldName);
    }
}
