/*
 * Splits peaks into SearchItem groups, creating one SearchItem for each distinct key and adding
 * every peak to its group. The methods differ only in the key: sequence alone, sequence with
 * charge, search name, or spectrum file with search name. A peak whose key string is null throws
 * when the dictionary is looked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.Reflection;

namespace GARSANO.Peakjuggler.Utils.PeakGrouping
{
    public class Grouping
    {
        public static List<SearchItem> GroupPeaks(IEnumerable<Peak> peaks)
        {
            var dict = new Dictionary<string, SearchItem>();
            // Peaks reach their group in input order.
            foreach (var peak in peaks)
            {
                if (!dict.ContainsKey(peak.Sequence))
                {
                    dict.Add(peak.Sequence, new SearchItem());
                }

                dict[peak.Sequence].AddPeak(peak);
            }

            return dict.Values.ToList();
        }

        public static List<SearchItem> GroupPeaksBySequenceAndCharge(IEnumerable<Peak> peaks)
        {
            var dict = new Dictionary<KeyValuePair<string, int>, SearchItem>();
            foreach (var peak in peaks)
            {
                // KeyValuePair compares both fields, so the same sequence at charges 2 and 3 forms
                // two separate groups.
                var key = new KeyValuePair<string, int>(peak.Sequence, peak.Charge);
                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, new SearchItem());
                }

                dict[key].AddPeak(peak);
            }

            return dict.Values.ToList();
        }

        public static List<SearchItem> GroupPeaksBySearchName(IEnumerable<Peak> peaks)
        {
            var dict = new Dictionary<string, SearchItem>();
            foreach (var peak in peaks)
            {
                if (!dict.Keys.Contains(peak.SearchName))
                {
                    dict.Add(peak.SearchName, new SearchItem());
                }

                dict[peak.SearchName].AddPeak(peak);
            }

            return dict.Values.ToList();
        }

        public static List<SearchItem> GroupPeaksBySearchNameAndFile(IEnumerable<Peak> peaks)
        {
            var dict = new Dictionary<Tuple<string, string>, SearchItem>();
            foreach (var peak in peaks)
            {
                // A Tuple compares by its values, so the key order of file then search name only
                // affects how the key is stored.
                var key = new Tuple<string, string>(peak.SpectrumFile, peak.SearchName);
                if (!dict.Keys.Contains(key))
                {
                    dict.Add(key, new SearchItem());
                }

                dict[key].AddPeak(peak);
            }

            return dict.Values.ToList();
        }
    }
}
