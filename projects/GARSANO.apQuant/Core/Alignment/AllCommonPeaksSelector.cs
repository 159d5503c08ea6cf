/*
 * Groups search items by ordered pair of spectrum files. It takes every distinct file id found
 * among all items' peaks, and for each pair of different ids it keeps the items that have peaks in
 * both files. For example, (a, b) and (b, a) each get their own entry, holding the same items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils.FileTypes;

namespace GARSANO.apQuant.Core.Alignment
{
    internal class AllCommonPeaksSelector:IPeakSelectionMethod
    {

        public Dictionary<System.Tuple<int, int>, List<SearchItem>> SelectSearchItems(IEnumerable<SearchItem> allItems)
        {
            Dictionary<System.Tuple<int, int>, List<SearchItem>> result = new Dictionary<System.Tuple<int, int>, List<SearchItem>>();

            // Reuses an existing list and materialises anything else once, because the items are
            // scanned again for every file pair.
            IList<SearchItem> allItemsList = (allItems as IList<SearchItem>) ?? allItems.ToList();

            var foundFileIds = (from x in (from q in allItemsList select q.GetPeaks()).SelectMany(p => p) select x.SpectrumFileId).Distinct().ToList();

            foreach (var file1Id in foundFileIds)
            {
                foreach (var file2Id in foundFileIds)
                {
                    if (file1Id != file2Id)
                    {
                        // The inner check for the second file runs only once a peak from the first
                        // file is found, so an item qualifies only when it has peaks in both
                        // files.
                        var found = (from q in allItemsList where q.GetPeaks().Any(w=>{ if (w.SpectrumFileId.Equals(file1Id)) { return q.GetPeaks().Any(x => x.SpectrumFileId.Equals(file2Id)); } return false; }) select q).ToList();

                        result.Add(new Tuple<int,int>(file1Id, file2Id), found);
                    }
                }
            }

            return result;
        }
    }
}
