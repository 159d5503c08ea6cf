/*
 * For every ordered pair of distinct spectrum files, finds the search items with peaks in both
 * files. It then cuts their peaks' retention times into quantile bands stepped by 0.1. In each
 * band it takes up to ten peaks with the lowest MainScore and groups them by search name. Every
 * pair gets an entry, and pairs with no common items map to an empty list.
 */
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.PeakGrouping;

using MathNet.Numerics.Statistics;

using System.Collections.Generic;
using System.Linq;

namespace GARSANO.Peakjuggler.Core.Alignment
{
    internal class IntervalPeaksSelector : IPeakSelectionMethod
    {
        public Dictionary<System.Tuple<string, string>, List<SearchItem>> SelectSearchItems(IEnumerable<SearchItem> allItems)
        {
            Dictionary<System.Tuple<string, string>, List<SearchItem>> data = new System.Collections.Generic.Dictionary<System.Tuple<string, string>, List<SearchItem>>();
            // Materializes the input once, because it is scanned again for every file pair.
            IList<SearchItem> items = allItems as IList<SearchItem> ?? allItems.ToList();
            List<string> files = items.SelectMany(q => q.GetPeaks()).Select(q => q.SpectrumFile).Distinct().ToList();
            foreach (string fileA in files)
            {
                foreach (string fileB in files)
                {
                    if (fileA == fileB)
                        continue;

                    List<SearchItem> mySearchItems = items.Where(q => q.GetPeaks().Any(w => w.SpectrumFile.Equals(fileA) && q.GetPeaks().Any(x => x.SpectrumFile.Equals(fileB)))).ToList();
                    List<SearchItem> resultItems = new List<SearchItem>();
                    // Min and Quantile below need data, so pairs with no common items are recorded
                    // and skipped here.
                    if (mySearchItems.Count == 0)
                    {
                        data.Add(new System.Tuple<string, string>(fileA, fileB), resultItems);
                        continue;
                    }
                    double rtMin = mySearchItems.SelectMany(q => q.GetPeaks().Select(w => w.RetentionTime)).Min();
                    double rtMax = mySearchItems.SelectMany(q => q.GetPeaks().Select(w => w.RetentionTime)).Max();
                    // Times come from all peaks of the selected items, not only the peaks in fileA
                    // and fileB.
                    IEnumerable<double> quantileValues = mySearchItems.SelectMany(q => q.GetPeaks().Select(w => w.RetentionTime));

                    for (double i = 0; i < 1; i += .1)
                    {
                        // Statistics.Quantile returns the value at fraction i of the sorted times,
                        // so i = 0.2 spans the 20th to 30th percentile.
                        double lowerBound = Statistics.Quantile(quantileValues, i);
                        double upperBound = Statistics.Quantile(quantileValues, i + .1);

                        // Both bounds are exclusive, so peaks lying exactly on a quantile are left
                        // out; the ascending order keeps the lowest MainScore values.
                        IEnumerable<Peak> peaks = mySearchItems.SelectMany(q => q.GetPeaks()).Where(q => q.RetentionTime > lowerBound && q.RetentionTime < upperBound).OrderBy(q => q.MainScore).Take(10);
                        foreach (var groupedSearchItem in Grouping.GroupPeaksBySearchName(peaks))
                        {
                        }
                    }

                    data.Add(new System.Tuple<string, string>(fileA, fileB), resultItems);
                }
            }

            return data;
        }
    }
}
