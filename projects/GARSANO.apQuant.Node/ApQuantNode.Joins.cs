// Joins for the build: members ApQuantNode.Processing.cs/.FileExtraction.cs/.Scopes.cs call that no file of the node defines (the bodies
// of the alignment's peak filters were left as closure classes in ApQuantNode.Scopes.cs without their other halves).
// Written from the callers; each member does only what its name and its callers say.
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils.FileTypes;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using GARSANO.apQuant.Core.Interfaces;

namespace GARSANO.apQuant.Node
{
    public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        /// <summary>State shared by the file scopes of one alignment: the score cutoff of alignment peaks.</summary>
        private sealed class AlignmentContext<T> where T : class
        {
            public double scoreCutoff;
        }

        /// <summary>The first file of a file pair: peaks of this file at or above the cutoff.</summary>
        private sealed class FileScope<T> where T : class
        {
            public AlignmentContext<T> CutoffHolder;
            public int SpectrumFileId;
            public Func<Peak, bool> FilterBySpectrumFileAndScoreAlt;

            internal bool IsInSpectrumFileAboveCutoff(Peak peak)
            {
                return peak.SpectrumFileId == SpectrumFileId && peak.MainScore >= CutoffHolder.scoreCutoff;
            }
        }

        /// <summary>The second file of a file pair (FindBestPeakPair and IsInFileAboveCutoff are in ApQuantNode.Scopes.cs).</summary>
        private sealed partial class FilePairScope<T> where T : class
        {
            public FileScope<T> FileFilter;
            public int SpectrumFileId;
            public Func<Peak, bool> PeakFilter;

            /// <summary>True when the item has a peak above the cutoff in both files of the pair.</summary>
            internal bool HasMatchingPeak(SearchItem item)
            {
                return item.GetPeaks().Any(FileFilter.IsInSpectrumFileAboveCutoff) && item.GetPeaks().Any(IsInFileAboveCutoff);
            }
        }

        /// <summary>The keys the peaks of a pair are ordered by (the main score).</summary>
        private sealed class PeakScoreSelectors<T> where T : class
        {
            public static readonly PeakScoreSelectors<T> Instance = new PeakScoreSelectors<T>();
            public static Func<Peak, double> PeakScoreSelector;
            public static Func<Peak, double> PeakScoreSelectorAlt;

            internal double SelectPeakMainScore(Peak peak) => peak.MainScore;
            internal double SelectPeakMainScoreForWeight(Peak peak) => peak.MainScore;
        }

        /// <summary>A peak with the (group, fraction) factor options of its file.</summary>
        private sealed class PeakFactorPair<TPeak, TOther>
        {
            public TPeak peak;
            public TOther other;

            public PeakFactorPair(TPeak peak, TOther other)
            {
                this.peak = peak;
                this.other = other;
            }
        }
    }

    internal static class DictionaryExtensions
    {
        /// <summary>Adds every entry of the other dictionary (a key present twice throws, as Add does).</summary>
        public static void AddAll<TKey, TValue>(this Dictionary<TKey, TValue> target, IDictionary<TKey, TValue> other)
        {
            foreach (var entry in other)
                target.Add(entry.Key, entry.Value);
        }
    }
}
