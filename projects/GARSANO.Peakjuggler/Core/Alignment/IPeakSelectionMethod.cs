using System;
using System.Collections.Generic;
using GARSANO.Peakjuggler.Utils.FileTypes;

namespace GARSANO.Peakjuggler.Core.Alignment
{
    /// <summary>
    /// Interface for an algorithm that selects a subset of search items, whose retention time 
    /// can be used for alignment calculations. 
    /// </summary>
    public interface IPeakSelectionMethod
    {
        /// <summary>
        /// Groups the selected items by the ordered (from, to) file pair whose retention times are
        /// to be aligned. This matches the input shape that IRtAlignmentMethod.Init expects.
        /// </summary>
        Dictionary<Tuple<string, string>, List<SearchItem>> SelectSearchItems(IEnumerable<SearchItem> allItems);
    }
}
