// Stand-in of the host SDK (not the host's code): factory of data distribution maps (one box per header entry)
// and helpers for proteomics result tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan.Proteomics
{
    public static partial class ProteomicsEntitiesHelper
    {
        /// <summary>A map of the given value type (an enum type gives an int map) with one box per header entry.</summary>
        public static DataDistributionMap CreateDataDistributionMap(string displayName, Type valueType, IEnumerable<string> boxNames,
            string semanticTerms, object options)
        {
            var type = valueType.IsEnum ? typeof(int) : valueType;
            var map = (DataDistributionMap)Activator.CreateInstance(typeof(DataDistributionMap<>).MakeGenericType(type));
            map.Name = displayName;
            map.Description = displayName;
            map.SemanticTerms = semanticTerms;
            map.SetBoxes(boxNames.Select((n, i) => new DataDistributionBox(i + 1, n, n)));
            return map;
        }
    }
}
