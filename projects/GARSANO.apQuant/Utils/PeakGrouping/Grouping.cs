/*
 * Partitions peaks into SearchItem buckets, one per distinct key. The key is the sequence,
 * sequence plus charge, search name, or spectrum file id plus search name. Each method walks the
 * peaks once, creates a SearchItem the first time it sees a key and hands every peak to its bucket
 * through AddPeak. The result is the buckets' values.
 */
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils.FileTypes;


namespace GARSANO.apQuant.Utils.PeakGrouping
{
    public class Grouping
    {

        /// <summary>
        /// Groups the peaks by their unincalated sequence, creating a new SearchItem
        /// for each different sequence.
        /// </summary>
        public static List<SearchItem> GroupPeaks(IEnumerable<Peak> peaks)
        {
            var searchitems = new Dictionary<string, SearchItem>();

            foreach (var p in peaks)
            {
                // A null Sequence makes the dictionary throw an ArgumentNullException.
                if (!searchitems.ContainsKey(p.Sequence))
                {
                    searchitems.Add(p.Sequence, new SearchItem());
                }

                searchitems[p.Sequence].AddPeak(p);
            }

            return searchitems.Values.ToList();
        }

        public static List<SearchItem> GroupPeaksBySequenceAndCharge(IEnumerable<Peak> peaks)
        {
            // KeyValuePair compares both fields by value, so peaks with the same sequence and
            // charge share a bucket. Peaks (A,2), (A,3), (A,2) give two items of sizes 2 and 1,
            // while GroupPeaks would give one item of 3.
            var searchitems = new Dictionary<KeyValuePair<string, int>, SearchItem>();

            foreach (var p in peaks)
            {
                var sc = new KeyValuePair<string, int>(p.Sequence, p.Charge);
                if (!searchitems.ContainsKey(sc))
                {
                    searchitems.Add(sc, new SearchItem());
                }

                searchitems[sc].AddPeak(p);
            }

            return searchitems.Values.ToList();
        }

        public static List<SearchItem> GroupPeaksBySearchName(IEnumerable<Peak> peaks)
        {
            var searches = new Dictionary<string, SearchItem>();

            foreach (var p in peaks)
            {
                if (!searches.Keys.Contains(p.SearchName))
                {
                    searches.Add(p.SearchName, new SearchItem());
                }

                searches[p.SearchName].AddPeak(p);
            }

            return searches.Values.ToList();
        }

        public static List<SearchItem> GroupPeaksBySearchNameAndFile(IEnumerable<Peak> peaks)
        {
            // Tuples compare by value, so peaks sharing both file id and search name land in one
            // bucket, and a null SearchName is still a usable key part.
            var searches = new Dictionary<(int, string), SearchItem>();

            foreach (var p in peaks)
            {
                var key = (p.SpectrumFileId, p.SearchName);

                if (!searches.Keys.Contains(key))
                {
                    searches.Add(key, new SearchItem());
                }

                searches[key].AddPeak(p);
            }

            return searches.Values.ToList();
        }
    }
}
