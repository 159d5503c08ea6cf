/*
 * Groups the peaks for one identification and turns them into one Feature per input file, keyed by
 * file name. AddPeak must fill the peaks before CreateFeatures builds "MS/MS" features from
 * matching peaks, then "MBR" features at their mean m/z for the remaining files. Score components
 * are gathered across all features before each feature scores itself, and the area lookups read
 * each feature's ApexC12.
 */
using GARSANO.Tools.Csv;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    [Serializable]
    public class SearchItem : IDisposable
    {
        private readonly List<Peak> peaks = new List<Peak>();
        public string Sequence => peaks.Any() ? peaks.First().Sequence : string.Empty;

        public Dictionary<string, Feature> Features { get; set; }

        /// <summary>
        /// Throws InvalidOperationException while Features is empty, which includes any time before
        /// CreateFeatures has run.
        /// </summary>
        public int Charge => Features.First().Value.Charge;

        public List<Modification> Modifications => peaks.Any() ? peaks.First().Modifications : new List<Modification>();
        private double TheoreticalMass { get; set; }

        public string Accession => peaks.Any() ? peaks.First().Accession : string.Empty;

        public string SearchName => peaks.Any() ? peaks.First().SearchName : string.Empty;
        private List<double> scorevalues = new List<double>();
        public int Finished = 0;

        public SearchItem()
        {
            this.Features = new Dictionary<string, Feature>();
        }

        public void Dispose()
        {
            List<string> keys = this.Features.Keys.ToList();
            keys.ForEach(key => this.Features[key].Dispose());
            this.Features = new Dictionary<string, Feature>();
            this.peaks.Clear();
        }

        public void AddPeak(Peak peak)
        {
            this.peaks.Add(peak);
        }

        public void CreateFeatures(List<string> files)
        {
            // Needs at least one added peak, since First throws otherwise.
            TheoreticalMass = peaks.First().TheoreticalMass;
            foreach (string file in files.Select(Path.GetFileName))
            {
                // Matches by substring: a peak belongs to a file when its SpectrumFile occurs in
                // the file name, so one peak can match several files.
                List<Peak> filePeaks = this.peaks.Where(q => file.Contains(q.SpectrumFile)).ToList();
                if (filePeaks.Any())
                {
                    Feature feature = new Feature(file,
                        filePeaks.Average(q => q.MassOverCharge),
                        filePeaks.First().Charge,
                        "MS/MS", filePeaks.Select(q => q.PeptideId).ToList());
                    feature.TheoreticalMass = TheoreticalMass;
                    Features.Add(file, feature);
                }
            }

            // Averages over the MS/MS features just added; if no file matched a peak, Average on
            // an empty sequence throws, and a second call throws at Add on a duplicate key.
            var mz = Features.Select(q => q.Value.MzC12).Average();
            foreach (string file in files.Select(Path.GetFileName))
            {
                if (!Features.ContainsKey(file))
                {
                    Feature feature = new Feature(file, mz, this.Charge, "MBR", new List<int>());
                    feature.TheoreticalMass = this.TheoreticalMass;
                    Features.Add(file, feature);
                }
            }
        }

        public void CalculateScoreComponents(List<ScoreComponent> scoreComponents)
        {
            // Gathers every component's parameters from all features first, because each feature
            // then scores itself against that whole set.
            Dictionary<ScoreComponent, List<double>> all = scoreComponents.Select(q =>
             new KeyValuePair<ScoreComponent, List<double>>
             (q, this.Features.Values.Select(w => q.GatherParams(w)).ToList()))
             .ToDictionary(q => q.Key, q => q.Value);

            foreach (Feature feature in this.Features.Values)
            {
                feature.CalculateScoreComponents(scoreComponents, all);
            }
        }

        public IEnumerable<Peak> GetPeaks()
        {
            return peaks;
        }

        public Dictionary<string, double> GetAreas()
        {
            return Features.ToDictionary(q => q.Key, q => q.Value.ApexC12.Area);
        }

        public Dictionary<string, double> GetAreasWoMbr()
        {
            // Features whose IdSource is not "MS/MS", such as the MBR fill-ins, report an area of
            // 0.
            return Features.ToDictionary(q => q.Key, q => q.Value.IdSource == "MS/MS" ? q.Value.ApexC12.Area : 0.0);
        }
    }
}
