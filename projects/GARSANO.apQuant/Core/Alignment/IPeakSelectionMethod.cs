/*
 * Contract for choosing which search items take part in alignment, grouped in a Mapping keyed by
 * pairs of file ids.
 */
using System.Collections.Generic;
using GARSANO.apQuant.Utils.FileTypes;
using Mapping = System.Collections.Generic.Dictionary<System.Tuple<int, int>, System.Collections.Generic.List<GARSANO.apQuant.Utils.FileTypes.SearchItem>>;

namespace GARSANO.apQuant.Core.Alignment
{
    public interface IPeakSelectionMethod
    {
        Mapping SelectSearchItems(IEnumerable<SearchItem> allItems);
    }
}
