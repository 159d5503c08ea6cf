/*
 * Builds the scoring pieces of the quantifier node and turns feature scores into q-values.
 * CreateScoreComponents returns one ScoreComponent per requested name; each pairs a closure that
 * derives a raw number from a feature's C12/C13 apex data with a plain and a robust normalization.
 * ScoreFeatures sends scoring to the sum, percolator or feature-scorer routine according to a
 * method string. AddQValue builds an FDR table from the forward and decoy score lists held in the
 * ScoreConfig, so those lists must be filled before it runs. It then writes a q-value to every
 * stored forward and decoy feature of that workflow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils.FileTypes;
using MathNet.Numerics.Statistics;
using CsvHelper;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Utils.Normalizing;
using GARSANO.Tools.Csv;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.Utilities;

namespace GARSANO.apQuant.Quantifier
{
	public partial class AqQuantifierNode : ProcessingNode, IReprocessing, IMessageBroker
	{
	    /// <summary>
	    /// Names are matched exactly and case-sensitively with Contains. Unknown names are ignored,
	    /// and a name listed twice still adds one component. The result follows the fixed order of
	    /// the checks below, not the order of the input array.
	    /// </summary>
	    public static List<ScoreComponent> CreateScoreComponents(string[] scoreComponentsToUse)
	    {
	        var sc = new List<ScoreComponent>();
	        if (scoreComponentsToUse.Contains("DeltaT1"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("0DA02E96-3F22-41F0-95A4-AFD8DDB22F07"),
	                Name = "DeltaT1",
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // The C12 apex time is compared with the mean of the matched apex times.
	                    // For example, an apex at 30.5 against matches at 30.0 and 30.4 (mean
	                    // 30.2) gives 0.3. With no matches or an infinite apex time the score
	                    // falls back to 0.
	                    if (f.MatchedApexTimes.Any() && !double.IsInfinity(f.ApexC12.ApexRetentionTime))
	                    {
	                        var dt = f.ApexC12.ApexRetentionTime - f.MatchedApexTimes.Average();
	                        if (double.IsInfinity(dt) || double.IsNaN(dt))
	                            return 0;
	                        return dt;
	                    }

	                    return 0;
	                },
	                NormalizingMethod = new MeanSdNormalization(),
	                RobustNormalizingMethod = new MedianIqrNormalization()
	            });
	        if (scoreComponentsToUse.Contains("DeltaT2"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("59DB7FA2-7659-40F5-80BA-D664DD2A3766"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // Gives the C13 apex time minus the C12 apex time, or 0 when either is
	                    // infinite; a NaN time still passes through.
	                    if (double.IsInfinity(f.ApexC12.ApexRetentionTime) || double.IsInfinity(f.ApexC13.ApexRetentionTime))
	                        return 0;
	                    return f.ApexC13.ApexRetentionTime - f.ApexC12.ApexRetentionTime;
	                },
	                Name = "DeltaT2",
	                NormalizingMethod = new MeanSdNormalization(),
	                RobustNormalizingMethod = new MedianIqrNormalization()
	            });
	        if (scoreComponentsToUse.Contains("DeltaM1"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("C29C98DE-9535-4942-9715-D8086E8219D8"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // Predicts the C12 m/z for the charge as (TheoreticalMass - Proton) /
	                    // Charge + Proton and subtracts the observed apex m/z. A positive value
	                    // means the observed peak lies below the prediction.
	                    var dM1 = ((f.TheoreticalMass - Static.Proton) / f.Charge) + Static.Proton -
	                              f.ApexC12.PeakMassOverCharge;
	                    return dM1;
	                },
	                Name = "DeltaM1",
	                NormalizingMethod = new MeanSdNormalization(),
	                RobustNormalizingMethod = new MedianIqrNormalization()
	            });

	        if (scoreComponentsToUse.Contains("DeltaM2"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("2F46BBB1-6CF2-4D5F-A9E7-E35F6FC8BEB5"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // m1 is the same C12 error as in DeltaM1.
	                    var m1 = ((f.TheoreticalMass - Static.Proton) / f.Charge) + Static.Proton -
	                             f.ApexC12.PeakMassOverCharge;
	                    // Applies the C13 prediction, one Static.Neutron heavier, to the C13 apex
	                    // and subtracts m1. The score is therefore the C13 error relative to the
	                    // C12 error, and a NaN becomes negative infinity.
	                    var m2 = ((f.TheoreticalMass + Static.Neutron - Static.Proton) / f.Charge + Static.Proton -
	                              f.ApexC13.PeakMassOverCharge) - m1;
	                    if (!double.IsNaN(m2))
	                        return m2;
	                    return double.NegativeInfinity;
	                },
	                Name = "DeltaM2",
	                NormalizingMethod = new MeanSdNormalization(),
	                RobustNormalizingMethod = new MedianIqrNormalization()
	            });

	        // Passes the C12 apex RMSD through unchanged and normalizes it with the zero-anchored
	        // methods instead of mean/median ones.
	        if (scoreComponentsToUse.Contains("RMSD"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("5D5D4373-F22B-49BC-AEB8-9AA95D34AA70"),
	                CalculateScore = (f, additionalValues) => { return f.ApexC12.Rmsd; },
	                Name = "RMSD",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });

	        if (scoreComponentsToUse.Contains("F1"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("9B174078-1BDC-402A-A6D8-58CAA0FBC6C2"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // Gives the ratio of apex intensity to the highest intensity on a log10
	                    // scale. A ratio of 1 gives 0 and 0.1 gives -1; a NaN ratio, such as 0/0,
	                    // is replaced by -99.
	                    var f1 = f.ApexC12.ApexIntensity / f.ApexC12.HighestIntensity;
	                    if (!double.IsNaN(f1))
	                        return Math.Log10(f1);
	                    return -99;
	                },
	                Name = "F1",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });

	        // Gives the time offset between the chosen apex and the most intense point; it is 0
	        // when they coincide.
	        if (scoreComponentsToUse.Contains("F2"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("E5A68502-D240-4EC9-8487-E9E777BB6283"),
	                CalculateScore = (f, additionalValues) => { return f.ApexC12.ApexRetentionTime - f.ApexC12.HighestIntensityTime; },
	                Name = "F2",
	                NormalizingMethod = new MeanSdNormalization(),
	                RobustNormalizingMethod = new MedianIqrNormalization()
	            });

	        if (scoreComponentsToUse.Contains("F3"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("E318B6D2-752A-4A97-AB01-11588AC22D7E"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // Only positive gathered values are used; if none exist the score is
	                    // negative infinity.
	                    if (!additionalValues.Any(q => q > 0))
	                        return double.NegativeInfinity;
	                    // GatherParams below supplies the same width measure, PeakEnd - PeakStart,
	                    // that this line compares against.
	                    var medPwHmHeight = Statistics.Median(additionalValues.Where(q => q > 0));
	                    // Divides the peak width by the median width and takes log10. For example,
	                    // a width of 0.4 against a median of 0.2 gives log10(2) ≈ 0.301.
	                    var f3 = Math.Log10((f.ApexC12.PeakEnd - f.ApexC12.PeakStart) / medPwHmHeight);
	                    return f3;
	                },
	                GatherParams = f => { return f.ApexC12.PeakEnd - f.ApexC12.PeakStart; },
	                Name = "F3",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });

	        if (scoreComponentsToUse.Contains("F4"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("14848703-959F-4925-B65C-05FE074A05BE"),
	                CalculateScore = (f, additionalValues) => { return Math.Log10(f.ApexC12.Area / (f.PsmIds.Count + 1)); },
	                Name = "F4",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });

	        if (scoreComponentsToUse.Contains("distF"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("0E4CFDF8-35F9-48BA-AC83-41AD810F2ADD"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // theoD is the hypotenuse of half the peak width and a height derived from
	                    // the area. That height is the area divided by 60 times the half width.
	                    var width = f.ApexC12.PeakEnd - f.ApexC12.PeakStart;
	                    var height = f.ApexC12.Area / (60d * (width / 2));
	                    var theoD = Math.Sqrt(Math.Pow(width / 2, 2) + Math.Pow(height, 2));

	                    // Only the 2D points inside the peak bounds count, in the order Peaks2D
	                    // yields them.
	                    var peaks = f.ApexC12.Peaks2D.Where(p => p.Time >= f.ApexC12.PeakStart && p.Time <= f.ApexC12.PeakEnd)
	                        .ToArray();

	                    var dval = 0d;
	                    // Sums the straight-line lengths between consecutive points, with time
	                    // differences scaled by 60 as in the height above. With fewer than two
	                    // points the sum stays 0, so the score is 0.
	                    for (var i = 1; i < peaks.Length; i++)
	                    {
	                        var dx = 60f * (peaks[i].Time - peaks[i - 1].Time);
	                        var dy = peaks[i].Intensity - peaks[i - 1].Intensity;
	                        dval += Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
	                    }

	                    return dval / theoD;
	                },
	                Name = "distF",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });
	        
	        if (scoreComponentsToUse.Contains("N/S"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("FCE0AEC0-F10D-4F2C-97DF-C1CE7729E24D"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // Each entry pairs a point's absolute deviation from its local average
	                    // with that average.
	                    var noiseToSignalDiffs = new List<(double diff, double sSmoothened)>();
	                    var peaksList = f.ApexC12.Peaks2D.Where(p => p.Time >= f.ApexC12.PeakStart && p.Time <= f.ApexC12.PeakEnd)
	                    .ToList();
	                    // Uses an 11-point moving window, the point plus five on each side, so
	                    // only points with five neighbours on both sides are scored. A peak with
	                    // fewer than 11 points yields no entries.
	                    for (var i = 5; i < peaksList.Count - 5; i++)
	                    {
	                        var sSmoothened = 0d;
	                        for (var d = -5; d <= 5; d++)
	                            sSmoothened += peaksList[i + d].Intensity;
	                        sSmoothened /= 11;
	                        noiseToSignalDiffs.Add((Math.Abs(peaksList[i].Intensity - sSmoothened), sSmoothened));
	                    }

	                    noiseToSignalDiffs.Sort((ns1, ns2) => ns1.diff.CompareTo(ns2.diff));
	                    // Drops the largest 2.5% of deviations by integer division. For example,
	                    // 85 entries lose 2, and fewer than 40 lose none.
	                    var toDeleteCount = noiseToSignalDiffs.Count / 40;
	                    noiseToSignalDiffs.RemoveRange(noiseToSignalDiffs.Count - toDeleteCount, toDeleteCount);
	                    // Entries whose local average is effectively zero are skipped to avoid
	                    // dividing by it. The score is the mean relative deviation.
	                    return Statistics.Mean(noiseToSignalDiffs.Where(n2s => Math.Abs(n2s.sSmoothened) > double.Epsilon)
	                        .Select(n2S => n2S.diff / n2S.sSmoothened));
	                },
	                Name = "N/S",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });

	        // A missing FWHM becomes NaN rather than a number.
	        if (scoreComponentsToUse.Contains("FWHM"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("6B008D54-5727-46A0-850F-724F1A8655B0"),
	                CalculateScore = (f, additionalValues) => { return f.ApexC12.Fwhm ?? double.NaN; },
	                Name = "FWHM",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });
	        if (scoreComponentsToUse.Contains("triggInt"))
	            sc.Add(new ScoreComponent()
	            {
	                Active = true,
	                Guid = new Guid("9D1B0BD3-EE1B-4EAF-BFE7-1A751BCBE0A2"),
	                CalculateScore = (f, additionalValues) =>
	                {
	                    // Takes the highest intensity within the peak bounds, divided by 10000, or
	                    // 1 when the range is empty.
	                    var peaksList = f.ApexC12.Peaks2D.Where(p => p.Time >= f.ApexC12.PeakStart && p.Time <= f.ApexC12.PeakEnd)
	                        .ToList();
	                    var normInt = peaksList.Any() ? peaksList.Select(p => p.Intensity).Max() /  10000f : 1;
	                    // For any IdSource other than "MS/MS" the value is inverted, which flips
	                    // the sign of the log. For example, a maximum of 1e6 gives 2 for MS/MS and
	                    // -2 otherwise.
	                    if (f.IdSource != "MS/MS")
	                        normInt = 1 / normInt;
	                    return Math.Log10(normInt);
	                },
	                Name = "triggInt",
	                NormalizingMethod = new ZeroSdNormalization(),
	                RobustNormalizingMethod = new ZeroIqrNormalization()
	            });
	        return sc;
	    }

	    /// <summary>
	    /// "sum" and "percolator" select fixed routines. Any other string is handed unchanged to
	    /// the feature-scorer routine as its method name.
	    /// </summary>
	    private void ScoreFeatures<T, D>(string method, ScoreConfig config) where T : aQFeatureBase where D : aQDecoyFeatureBase
        {
            switch (method)
            {
                case "sum":
                    ScoreFeaturesSum<T, D>(config, true);
                    break;
                case "percolator":
                    ScoreFeaturesPercolator<T, D>(config);
                    break;
                default:
                    ScoreFeaturesFeatureScorer<T, D>(method, config);
                    break;
            }
        }

	    private void AddQValue<T, D>(ScoreConfig config) where T : aQFeatureBase where D : aQDecoyFeatureBase
	    {
	        // Returns the first element for which the predicate holds. This assumes the predicate
	        // is false for a prefix of the list and true afterwards; if it never holds, the last
	        // element comes back. For example, with scores [9,7,5,3] and Score <= 6, it returns
	        // the entry with score 5.
	        FdrObject BinaryFind(List<FdrObject> data, Func<FdrObject, bool> predicate)
	        {
	            var startIndex = 0;
	            var lastIndex = data.Count - 1;

	            while (startIndex < lastIndex)
	            {
	                var middleIndex = (startIndex + lastIndex) / 2;
	                if (predicate(data[middleIndex]))
	                {
	                    lastIndex = middleIndex;
	                }
	                else
	                {
	                    startIndex = middleIndex + 1;
	                }
	            }

	            return data[startIndex];
	        }
            SendAndLogMessage("Calculating q-Values", true);

	        // The FDR table is derived from both score lists, so its order must match the monotone
	        // search above.
	        var fdrValues = CalculateFdrValues(config.ForwardScores, config.DecoyScores);

	        // The QValue accessors let all q-values be collected first and written in one update
	        // per entity type.
	        var accF = EntityDataService.GetProperty<T, double>(x => x.QValue);
	        var accD = EntityDataService.GetProperty<D, double>(x => x.QValue);
	        var props = new EntityPropertyValues<T>(EntityDataService, accF);
	        var propsD = new EntityPropertyValues<D>(EntityDataService, accD);

	        // Only Score and Id are loaded, which is all the q-value lookup needs.
	        var outputPropertyList = new List<string> { "Score", "Id" };
	        var settings = ReaderSettings.Create(null, null, outputPropertyList, null);
	        var reader = EntityDataService.CreateEntityItemReader();

	        // Only features of the current workflow are assigned.
	        foreach (var feature in
	            reader.ReadAll<T>(null, null, settings)
	            .Where(x => x.WorkflowID == config.WorkflowID))
	        {
	            // The q-value is the Fdr of the first table entry whose score does not exceed the
	            // feature's score.
	            var fdr = BinaryFind(fdrValues, x => x.Score <= feature.Score)?.Fdr ?? 1d;
	            props.Add(feature, fdr); //add features with QValue
	        }
	        foreach (var feature in
	            reader.ReadAll<D>(null, null, settings)
	            .Where(x => x.WorkflowID == config.WorkflowID))
	        {
	            // Decoys are looked up in the same table, so a decoy and a forward feature with
	            // equal scores get equal q-values.
	            var fdr = BinaryFind(fdrValues, x => x.Score <= feature.Score)?.Fdr ?? 1d;
	            propsD.Add(feature, fdr); //add features with QValue
	        }
	        // Nothing is written until both loops finish; forward updates are applied before decoy
	        // updates.
	        EntityDataService.UpdateItems(props);
	        EntityDataService.UpdateItems(propsD);
        }
    }
}
