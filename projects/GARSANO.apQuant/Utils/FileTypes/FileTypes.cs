/*
 * Groups peptide peaks into per-file features and gathers the settings and scoring hooks used to
 * assess them. SearchItem takes peaks through AddPeak, and CreateFeatures then builds one "MS/MS"
 * Feature for each requested file that has peaks. When MBR is set, it also adds an "MBR" Feature
 * at the average m/z for each file without peaks. CalculateScoreComponents and the area getters
 * need CreateFeatures to have run first. ScoreComponent pairs a per-feature parameter gatherer
 * with a scoring delegate, and SpectrumPoint stores a point as two floats.
 */
namespace GARSANO.apQuant.Utils.FileTypes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using GARSANO.apQuant.Utils.Normalizing;

    [Serializable]
    public class PeakParameters
    {
        public PeakParameters()
        {
        }

        public bool LoessSmoothing { get; set; }

        public double LoessFactor { get; set; }

        public double MinIntensity { get; set; }

        public double MinTime { get; set; }

        public double RtTolerance { get; set; }

        public int MaxMissedPeaks { get; set; }

        public double PercentageCutoff { get; set; }

        public int NumberOfCheckedPeaks { get; set; }
    }

    public class ScoreComponent
    {
        public Func<Feature, List<double>, double> CalculateScore;

        public Func<Feature, double> GatherParams;

        public ScoreComponent()
        {
            // GatherParams returns 0 by default, so callers can invoke it on any component;
            // CalculateScore has no default.
            GatherParams = f => 0;
        }

        public string Name { get; set; }

        public bool Active { get; set; }

        public Guid Guid { get; set; }

        public NormalizingMethod NormalizingMethod { get; set; }

        public NormalizingMethod RobustNormalizingMethod { get; set; }
    }

    [Serializable]
    public class SearchItem : IDisposable
    {
        private readonly List<Peak> peaks = new List<Peak>();

        private List<double> scorevalues = new List<double>();

        public int Finished;

        public SearchItem()
        {
            Features = new Dictionary<int, Feature>();
        }

        public Dictionary<int, Feature> Features { get; set; }

        /// <summary>
        /// These peptide-level values come from the first added peak, with an empty or zero
        /// fallback when there are no peaks.
        /// </summary>
        public string Sequence =>
            peaks.Any() ? peaks.First().Sequence : string.Empty;

        /// <summary>
        /// Unlike the others, this throws on an empty Features dictionary, so it is only valid
        /// after CreateFeatures has added at least one feature.
        /// </summary>
        public int Charge => Features.First().Value.Charge;

        public List<Modification> Modifications =>
            peaks.Any() ? peaks.First().Modifications : new List<Modification>();

        private double TheoreticalMass { get; set; }

        public string Accession =>
            peaks.Any() ? peaks.First().Accession : string.Empty;

        public string SearchName =>
            peaks.Any() ? peaks.First().SearchName : string.Empty;

        public double CompVoltage =>
            peaks.Any() ? peaks.First().CompVoltage : 0;

        public void Dispose()
        {
            // The keys are copied before the loop so each Feature is disposed without enumerating
            // the live dictionary.
            foreach (var feature in Features.Keys.ToList()) Features[feature].Dispose();

            Features = new Dictionary<int, Feature>();
            peaks.Clear();
        }

        public void AddPeak(Peak peak)
        {
            peaks.Add(peak);
        }

        public void CreateFeatures(List<int> fileIds, bool MBR)
        {
            // Needs at least one added peak, otherwise First throws.
            TheoreticalMass = peaks.First().TheoreticalMass;
            foreach (var fileId in fileIds)
            {
                var fileIdPeaks = peaks.Where(q => fileId == q.SpectrumFileId).ToList();
                if (fileIdPeaks.Any())
                {
                    // The m/z is the mean over this file's peaks: for example, peaks at 500.2 and
                    // 500.4 in file 3 give a feature at 500.3. Charge is taken from the first of
                    // those peaks.
                    var feature = new Feature(fileId,
                        fileIdPeaks.Select(q => q.MassOverCharge).Average(),
                        fileIdPeaks.First().Charge, "MS/MS",
                        fileIdPeaks.Select(q => q.PeptideId).ToList())
                        {TheoreticalMass = TheoreticalMass};
                    Features.Add(fileId, feature);
                }
            }

            // Averages only the MS/MS features built above. Average throws if no peak matched any
            // file id.
            var avgMz = Features.Select(q => q.Value.MzC12).Average();
            if (MBR)
                foreach (var fileId in fileIds)
                {
                    // Files that already have an MS/MS feature keep it, and only the remaining
                    // files get an MBR feature with no peptide ids.
                    if (Features.ContainsKey(fileId))
                    {
                    }
                    else
                    {
                        var feature = new Feature(fileId, avgMz, Charge, "MBR",
                            new List<int>()) {TheoreticalMass = TheoreticalMass};
                        Features.Add(fileId, feature);
                    }
                }
        }


        public void CalculateScoreComponents(List<ScoreComponent> scoreComponents, double scoreReplVal)
        {
            // For each component, collects GatherParams over all features in dictionary order and
            // hands the full list to every feature, so each score can be relative to the whole
            // set. Passing the same ScoreComponent instance twice makes ToDictionary throw.
            var gatheredParamsDictionary = scoreComponents.Select(q =>
                    new KeyValuePair<ScoreComponent, List<double>>(q,
                        Features.Values.Select(w => q.GatherParams(w)).ToList()))
                .ToDictionary(q => q.Key, q => q.Value);
            foreach (var feature in Features.Values)
                feature.CalculateScoreComponents(scoreComponents, gatheredParamsDictionary, scoreReplVal);
        }

        public IEnumerable<Peak> GetPeaks()
        {
            return peaks;
        }

        public Dictionary<int, double> GetAreas()
        {
            return Features.ToDictionary(q => q.Key, q => q.Value.ApexC12.Area);
        }

        public Dictionary<int, double> GetAreasWoMbr()
        {
            // MBR features keep their key but report 0 as their area.
            return Features.ToDictionary(q => q.Key, q => q.Value.IdSource == "MS/MS" ? q.Value.ApexC12.Area : 0);
        }
    }

    [Serializable]
    public struct SpectrumPoint
    {
        public SpectrumPoint(double intensity, double position)
        {
            // Narrowing to float keeps only about seven significant digits.
            Intensity = (float) intensity;
            Position = (float) position;
        }

        public float Intensity { get; set; }

        public float Position { get; set; }
    }
}
