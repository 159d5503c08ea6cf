/*
 * For each ordered pair of different spectrum files, collects the items that have peaks in both
 * files. It then walks retention-time quantile bands of width 0.1 over those items' peaks. In each
 * band it takes the ten peaks with the lowest MainScore and groups them by search name. Every pair
 * gets an entry in the result, and the entry holds the foundFiltered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.apQuant.Utils.PeakGrouping;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Core.Alignment
{
     internal class IntervalPeaksSelector:IPeakSelectionMethod
    {

        public Dictionary<System.Tuple<int, int>, List<SearchItem>> SelectSearchItems(IEnumerable<SearchItem> allItems)
        {
            Dictionary<System.Tuple<int, int>, List<SearchItem>> result = new Dictionary<System.Tuple<int, int>, List<SearchItem>>();

            // Materialises the input once, because it is scanned again for every file pair.
            IList<SearchItem> allItemsList = (allItems as IList<SearchItem>) ?? allItems.ToList();

            var foundFileIds = (from x in (from q in allItemsList select q.GetPeaks()).SelectMany(p => p) select x.SpectrumFileId).Distinct().ToList();

            foreach (var file1Id in foundFileIds)
            {
                foreach (var file2Id in foundFileIds)
                {
                    if (file1Id != file2Id)
                    {
                        var found = (from q in allItemsList where q.GetPeaks().Any(w=>{ if (w.SpectrumFileId.Equals(file1Id)) { return q.GetPeaks().Any(x => x.SpectrumFileId.Equals(file2Id)); } return false; }) select q).ToList();
                        var foundFiltered = new List<SearchItem>();
                        // A pair with no shared items still gets an empty entry and skips the
                        // quantile work.
                        if (found.Count == 0)
                        {
                            result.Add(new Tuple<int, int>(file1Id, file2Id), foundFiltered);
                            continue;
                        }

                        var minHit = found.SelectMany(x => x.GetPeaks().Select(q => q.RetentionTime)).Min();
                        var maxHit = found.SelectMany(x => x.GetPeaks().Select(q => q.RetentionTime)).Max();

                       
                        // The query is lazy, so each Quantile call enumerates the peaks again.
                        var hitQuantiles = found.SelectMany(x => x.GetPeaks().Select(q => q.RetentionTime));


                        for (double i = 0.0; i < 1.0; i += 0.1)
                        {
                            // The band starts at quantile i and ends at quantile i + 0.1 of all
                            // peak retention times of the shared items.
                            var from = hitQuantiles.Quantile(i);
                            var to = hitQuantiles.Quantile(i + 0.1);


                            // Both bounds are strict, so a peak lying exactly on a quantile
                            // boundary falls in no band. The ordering is ascending, so Take(10)
                            // keeps the lowest scores.
                            foreach (var searchItem in Grouping.GroupPeaksBySearchName(found.SelectMany(x => x.GetPeaks()).Where(q => q.RetentionTime > from && q.RetentionTime < to).OrderBy(q=>q.MainScore).Take(10)))
                            {
                                
                            }
                        }
                        result.Add(new Tuple<int, int>(file1Id, file2Id), foundFiltered);
                    }
                }
            }

            return result;
        }
    }
}
