/*
 * Groups search items by ordered pair of distinct spectrum files, keeping for each pair the items
 * that have peaks in both files. Both (A, B) and (B, A) get entries with equal lists, and input
 * without peaks yields an empty dictionary.
 */
namespace GARSANO.Peakjuggler.Core.Alignment
{
    using GARSANO.Peakjuggler.Utils.FileTypes;
    using System.Collections.Generic;
    using System.Linq;

    internal class AllCommonPeaksSelector : IPeakSelectionMethod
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

                    // The inner Any does not depend on w, so this keeps items with at least one
                    // peak from fileA and at least one from fileB.
                    List<SearchItem> commonItems = items.Where(q => q.GetPeaks().Any(w => w.SpectrumFile.Equals(fileA) && q.GetPeaks().Any(x => x.SpectrumFile.Equals(fileB)))).ToList();
                    data.Add(new System.Tuple<string, string>(fileA, fileB), commonItems);
                }
            }

            return data;
        }
    }
}
