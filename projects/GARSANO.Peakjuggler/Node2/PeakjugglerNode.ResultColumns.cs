/*
 * Saves the alignment coefficients between file pairs as PjAlignment rows, registers dynamic
 * per-file columns on PjQuanResult, and builds the set of score components that rate a Feature.
 * WriteAlignment writes the alignment rows only the first time, when the entity is not yet
 * registered. The three Create*ChildProperty methods each register one hidden column named after a
 * file and return its accessor. CreateScoreComponents adds a ScoreComponent to a Configuration for
 * each selected name; each component has a fixed Guid, a scoring lambda and a plain and a robust
 * normalizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.Peakjuggler;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.TaskSchedulingFramework;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.Utils;
using Thermo.Magellan.Utils.Data;
using Thermo.Magellan.Proteomics;

using GARSANO.Peakjuggler.Quantifier;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.PropertyMetadata;
using GARSANO.Peakjuggler.Utils;
using System.IO;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.Normalizing;
using MathNet.Numerics.Statistics;

using GARSANO.Peakjuggler.Core;
using GARSANO.Peakjuggler.Core.Interfaces;


namespace GARSANO.Peakjuggler.Node2
{
	public partial class PeakjugglerNode :  ProcessingNode, IResultsSink<IList<SpectrumFile>>, IMessageBroker
	{
        private void WriteAlignment()
        {
            // Nothing is written when there is no alignment method.
            if (_currCore.AlignmentMethod == null ) return;
            // The ContainsEntity check means registration and insertion happen only once; later
            // calls leave the stored rows as they are.
            if (!EntityDataService.ContainsEntity<PjAlignment>())
            {
                // The entity must be registered under this node's number before NextId can hand
                // out ids for it.
                EntityDataService.RegisterEntity<PjAlignment>(ProcessingNodeNumber);

                List<PjAlignment> alignments = new List<PjAlignment>();
                // Each key is a file pair, with Item1 stored as FileFrom and Item2 as FileTo.
                // GetCoefficients is called again for each row, and GetXML is indexed with the
                // same key, so a pair missing from GetXML would throw KeyNotFoundException.
                foreach(var comb in _currCore.AlignmentMethod.GetCoefficients().Keys)
                {
                    alignments.Add(new PjAlignment()
                    {
                        Id = EntityDataService.NextId<PjAlignment>(),
                        FileFrom = comb.Item1,
                        FileTo = comb.Item2,
                        Coefficients = _currCore.AlignmentMethod.GetCoefficients()[comb],
                        HtmlString = _currCore.AlignmentMethod.GetXML()[comb]
                    });
                     
                }
                // All rows are inserted in one batch after the loop has built them.
                EntityDataService.InsertItems<PjAlignment>(alignments);
            }
        }
        /// <summary>
        /// Registers a double column on PjQuanResult, labelled "File" plus the file name without
        /// its directory, and returns the accessor the caller uses to set values.
        /// </summary>
        private PropertyAccessor<PjQuanResult> CreateChildProperty(string file)
        {            
            // The format string shows values in scientific notation with two decimals, for example
            // 1.23E+05.
            var property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjQuanResult, double>(new PropertyDescription
            {
                DisplayName = "File" + Path.GetFileName(file),
                Description = Path.GetFileName(file),
                FormatString = "0.00E+00"
            }, null);
            // The column is hidden in the grid by default and is plotted as a numeric value.
            property.GridDisplayOptions = new GridDisplayOptions() { DataVisibility = GridVisibility.Hidden};
            property.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Numeric};

            EntityDataService.RegisterProperty<PjQuanResult>(ProcessingNodeNumber, property);
            Console.WriteLine("Created Property");
            return property;
        }

        /// <summary>
        /// Registers a string-typed, categorical column labelled "ID_" plus the file name, hidden
        /// by default with a narrow width.
        /// </summary>
        private PropertyAccessor<PjQuanResult> CreateBooleanChildProperty(string file)
        {
            var property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjQuanResult, String>(new PropertyDescription
            {
                DisplayName = "ID_" + Path.GetFileName(file),
                Description = Path.GetFileName(file),
            }, null);
            property.GridDisplayOptions = new GridDisplayOptions() { DataVisibility = GridVisibility.Hidden, ColumnWidth = 60};
            property.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Categorical};

            EntityDataService.RegisterProperty<PjQuanResult>(ProcessingNodeNumber, property);
            Console.WriteLine("Created Property");
            return property;
        }

        /// <summary>
        /// Registers a MatchConfidence column labelled "Conf_" plus the file name; its DataPurpose
        /// marks it as peptide confidence, and its cells are centred.
        /// </summary>
        private PropertyAccessor<PjQuanResult> CreateConfChildProperty(string file)
        {
            var property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<PjQuanResult, MatchConfidence>(new PropertyDescription
            {
                DisplayName = "Conf_" + Path.GetFileName(file),
                Description = Path.GetFileName(file),
                DataPurpose = "ResultItemDataPurpose/PeptideConfidence"
            }, null);
            property.GridDisplayOptions = new GridDisplayOptions() { DataVisibility = GridVisibility.Hidden,  TextHAlign = GridCellHAlign.CENTER, ColumnWidth = 60 };
            property.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Categorical };

            EntityDataService.RegisterProperty<PjQuanResult>(ProcessingNodeNumber, property);
            Console.WriteLine("Created Property");
            return property;
        }

        /// <summary>
        /// Components are added in a fixed order (DeltaT1, DeltaT2, DeltaM1, DeltaM2, RMSD, F1, F2,
        /// F3, F4), each only when its name is in ScoreComponentsToUse; DeltaT1 also needs
        /// MatchBetweenRuns.
        /// </summary>
        private void CreateScoreComponents(Configuration conf)
        {
            // Delta RetentionTime Light
            if (MatchBetweenRuns.Value && ScoreComponentsToUse.Values.Contains("DeltaT1"))
            conf.ScoreComponents.Add(new ScoreComponent()
                {
                    Active = this.MatchBetweenRuns.Value,
                    Guid = Guid.Parse("0DA02E96-3F22-41F0-95A4-AFD8DDB22F07"),
                    Name = "DeltaT1",
                    CalculateScore = (Feature f, List<double> additionalValues) =>
                        {
                            // DeltaT1 needs matched apex times and a finite light apex time. For
                            // example, an apex at 30.0 with matched times 29.0 and 31.5 averages
                            // to 30.25 and gives -0.25; infinite or NaN results become 0.
                            if (f.MatchedApexTimes.Any() && !double.IsInfinity(f.ApexC12.ApexRetentionTime))
                            {
                                var res = f.ApexC12.ApexRetentionTime - f.MatchedApexTimes.Average();
                                if (double.IsInfinity(res) || double.IsNaN(res)) return 0;
                                return res;
                            }
                            return 0;
                        },
                    NormalizingMethod = new MeanSdNormalization(),
                    RobustNormalizingMethod = new MedianIqrNormalization()
                });
            // Unlike DeltaT1, this component does not depend on MatchBetweenRuns.
            if (this.ScoreComponentsToUse.Values.Contains("DeltaT2")) conf.ScoreComponents.Add(new ScoreComponent()
                {
                    Active = true,
                    Guid = Guid.Parse("59DB7FA2-7659-40F5-80BA-D664DD2A3766"),
                    CalculateScore = (Feature f, List<double> additionalValues) =>
                        {
                            // Heavy apex time minus light apex time, for example 30.2 - 30.0 =
                            // 0.2. The score is 0 when either time is infinite.
                            if (!double.IsInfinity(f.ApexC12.ApexRetentionTime) && !double.IsInfinity(f.ApexC13.ApexRetentionTime))
                            {
                                var res = f.ApexC13.ApexRetentionTime - f.ApexC12.ApexRetentionTime;
                                return res;
                            }
                            return 0;
                        },
                    Name = "DeltaT2",
                    NormalizingMethod = new MeanSdNormalization(),
                    RobustNormalizingMethod = new MedianIqrNormalization()
                });

            // Delta Mass H/L
            if (this.ScoreComponentsToUse.Values.Contains("DeltaM1")) conf.ScoreComponents.Add(new ScoreComponent()
            {
                Active = true,
                Guid = Guid.Parse("C29C98DE-9535-4942-9715-D8086E8219D8"),
                CalculateScore = (Feature f, List<double> additionalValues) => (f.TheoreticalMass - Static.Proton) / f.Charge + Static.Proton - f.ApexC12.PeakMassOverCharge,
                Name = "DeltaM1",
                NormalizingMethod = new MeanSdNormalization(),
                RobustNormalizingMethod =new MedianIqrNormalization()
            });

            // DeltaM1 above is the expected light m/z, (M - proton) / z + proton, minus the
            // observed light apex m/z.
            if (this.ScoreComponentsToUse.Values.Contains("DeltaM2")) conf.ScoreComponents.Add(new ScoreComponent()
           {
               Active = true,
               Guid = Guid.Parse("2F46BBB1-6CF2-4D5F-A9E7-E35F6FC8BEB5"),
               CalculateScore = (Feature f, List<double> additionalValues) =>
                    {
                        // The heavy expectation adds one neutron mass before dividing by the
                        // charge, so at z = 2 it lies Neutron/2 above the light one. The result is
                        // the heavy m/z error minus the light m/z error, so a shift common to both
                        // cancels out.
                        var res = (f.TheoreticalMass + Static.Neutron - Static.Proton) / f.Charge + Static.Proton - f.ApexC13.PeakMassOverCharge - 
                    ((f.TheoreticalMass - Static.Proton) / f.Charge + Static.Proton - f.ApexC12.PeakMassOverCharge);
                        // A NaN difference is mapped to negative infinity rather than passed on.
                        return double.IsNaN(res) ? double.NegativeInfinity : res;
                    },
               Name = "DeltaM2",
               NormalizingMethod = new MeanSdNormalization(),
               RobustNormalizingMethod = new MedianIqrNormalization()
           });

            // RMSD
            if (this.ScoreComponentsToUse.Values.Contains("RMSD")) conf.ScoreComponents.Add(new ScoreComponent()
            {
                Active = true,
                Guid = Guid.Parse("5D5D4373-F22B-49BC-AEB8-9AA95D34AA70"),
                CalculateScore = (Feature f, List<double> additionalValues) => f.ApexC12.Rmsd,
                Name = "RMSD",
                NormalizingMethod = new ZeroSdNormalization(),
                RobustNormalizingMethod = new ZeroIqrNormalization()
            });

            //highest intensity light
            if (this.ScoreComponentsToUse.Values.Contains("F1")) conf.ScoreComponents.Add(new ScoreComponent()
            {
                Active = true,
                Guid = Guid.Parse("9B174078-1BDC-402A-A6D8-58CAA0FBC6C2"),
                CalculateScore = (Feature f, List<double> additionalValues) =>
                {
                    // Ratio of the apex intensity to the highest intensity: 500/1000 = 0.5 gives
                    // log10 = -0.301, and equal values give 0. A 0/0 ratio is NaN and scores -99,
                    // while a zero apex intensity with a nonzero maximum gives negative infinity.
                    double num = f.ApexC12.ApexIntensity / f.ApexC12.HighestIntensity;
                    return  double.IsNaN(num) ? -99 : Math.Log10(num);
                },
                Name = "F1",
                NormalizingMethod = new ZeroSdNormalization(),
                RobustNormalizingMethod = new ZeroIqrNormalization()
            });
            
            // peak apex retention time minus highest intensity retention time light
            if (this.ScoreComponentsToUse.Values.Contains("F2")) conf.ScoreComponents.Add(new ScoreComponent()
            {
                Active = true,
                Guid = Guid.Parse("E5A68502-D240-4EC9-8487-E9E777BB6283"),
                CalculateScore = (Feature f, List<double> additionalValues) =>
                {
                    // Light apex time minus the time of highest intensity, for example 30.0 - 29.8
                    // = 0.2.
                    return f.ApexC12.ApexRetentionTime - f.ApexC12.HighestIntensityTime;
                },
                Name = "F2",
                NormalizingMethod = new MeanSdNormalization(),
                RobustNormalizingMethod = new MedianIqrNormalization()
            });

            // Peak width normalized by the median of the positive peak widths
            if (this.ScoreComponentsToUse.Values.Contains("F3")) conf.ScoreComponents.Add(new ScoreComponent()
            {
                Active = true,
                Guid = Guid.Parse("E318B6D2-752A-4A97-AB01-11588AC22D7E"),
                CalculateScore = (Feature f, List<double> additionalValues) =>
                {
                    // Only positive entries of additionalValues count; with none, the score is
                    // negative infinity. For example, a width of 0.4 against positives {0.2, 0.4,
                    // 0.6} has median 0.4, giving log10(1) = 0, and a width of 0.8 gives 0.301.
                    if (!additionalValues.Any(q => q > 0)) return double.NegativeInfinity;
                    double value = additionalValues.Where(q => q>0).Median();
                    return Math.Log10((f.ApexC12.PeakEnd - f.ApexC12.PeakStart) / value);
                },
                GatherParams = q => 
                {                    
                    // GatherParams yields the light peak width, the same quantity that
                    // CalculateScore divides by the median.
                    return q.ApexC12.PeakEnd - q.ApexC12.PeakStart;
                },
                Name = "F3",
                NormalizingMethod = new ZeroSdNormalization(),
                RobustNormalizingMethod = new ZeroIqrNormalization()
            });

            //Integrated intensity / Number of additional PSMs light
            if (this.ScoreComponentsToUse.Values.Contains("F4")) conf.ScoreComponents.Add(new ScoreComponent()
            {
                Active = true,
                Guid = Guid.Parse("14848703-959F-4925-B65C-05FE074A05BE"),
                CalculateScore = (Feature f, List<double> additionalValues) =>
                {
                    // Adding one to the PSM count keeps the divisor at least 1 when PsmIds is
                    // empty. For example, an area of 1e6 with 9 PSMs gives 1e5 and a score of 5,
                    // while a zero area gives negative infinity.
                    return Math.Log10(f.ApexC12.Area / (f.PsmIds.Count + 1));
                },
                Name = "F4",
                NormalizingMethod = new ZeroSdNormalization(),
                RobustNormalizingMethod = new ZeroIqrNormalization()
            });
        }
    }    
}
