// Stand-in of the host SDK (not the host's code): collection helpers of the host's utility library.
using System.Collections.Generic;

namespace Thermo.Magellan.Utilities
{
    public static partial class CollectionExtensions
    {
        /// <summary>Adds the item unless the list holds it already.</summary>
        public static void AddIfNotContains<T>(this IList<T> list, T item)
        {
            if (!list.Contains(item))
                list.Add(item);
        }
    }
}
