/*
 * Bundles a property accessor with its data distribution map and entity property values; T and U
 * are only constrained, and no member uses them.
 */
using System;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Node
{
    public class PDAccessor<T, U> where T : class where U : struct, IComparable
    {
        public PropertyAccessor Accessor;
        public DataDistributionMap Map;
        public EntityPropertyValues Values;

        public PDAccessor(PropertyAccessor accessor, DataDistributionMap map, EntityPropertyValues values)
        {
            Accessor = accessor;
            Map = map;
            Values = values;
        }

    }

}
