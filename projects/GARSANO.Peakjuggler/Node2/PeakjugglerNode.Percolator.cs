using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARSANO.Peakjuggler.Core;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Core.Percolator;
using GARSANO.Peakjuggler.Core.Reporting;
using GARSANO.Peakjuggler.Core.Spectra;
using GARSANO.Peakjuggler.Quantifier;
using GARSANO.Peakjuggler.Utils;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Tools.Csv;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.Constants;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Processing.ParallelSupport;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.Utilities.DataStructures.Spectra;

namespace GARSANO.Peakjuggler.Node2
{
    public partial class PeakjugglerNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        #region private

        /// <summary>
        /// Builds a tab-delimited Percolator input from target and decoy features, runs Percolator,
        /// and writes its scores back into one score property of each entity and into
        /// config.ForwardScores and config.DecoyScores. Any exception is logged as a warning and
        /// swallowed, so the work can stop partway: forward scores may already be stored while
        /// decoy scores are not.
        /// </summary>
        private void ScoreFeaturesPercolator(Configuration config)
        {
            SendInfoMessage("Calculating Scores");
            ScoreFeatures(config);

            // Both lists are emptied before Percolator results are added, so a failure later
            // leaves them empty or partly filled rather than holding stale values.
            config.ForwardScores.Clear();
            config.DecoyScores.Clear();

            try
            {
                var accessors = EntityDataService.GetProperties<PjFeature>();
                var decoyAccessors = EntityDataService.GetProperties<PjDecoyFeature>();

                // Each score component is matched to its entity property by Guid. First throws if
                // a component has no matching property, and the catch block below turns that into
                // a warning.
                var quantColAccessors =
                    config.ScoreComponents.ToDictionary(
                        scoreComponent => scoreComponent,
                        scoreComponent => accessors.First(q => q.PropertyDescription.Guid.Equals(scoreComponent.Guid)));
                var decoyColAccessors =
                    config.ScoreComponents.ToDictionary(
                        scoreComponent => scoreComponent,
                        scoreComponent =>
                            decoyAccessors.First(q => q.PropertyDescription.Guid.Equals(scoreComponent.Guid)));

                SendDebugMessage("Reading features from table");

                // One reader settings object lists the score columns plus the id, sequence, score
                // and source columns. It is reused for the target reads.
                var columns = config.ScoreComponents.Select(q => q.Name).ToList();
                columns.Add("Id");
                columns.Add("Sequence");
                columns.Add("Score");
                columns.Add("SearchName");
                columns.Add("RawFile");
                var settings = ReaderSettings.Create(columns: columns);

                // Feature columns get indices 4, 5, 6 and so on, in score-component order. With
                // components A, B and C, these are A=4, B=5 and C=6. Component names must be
                // unique or ToDictionary throws.
                var counter = 4;
                var columnNameIndexDict =
                    config.ScoreComponents.ToDictionary(q => q.Name, q => new Column(q.Name, counter++));

                var outputItems = new List<OutputItem>();
                var scan = 0;

                foreach (var pjFeature in EntityDataService.CreateEntityItemReader()
                                                           .ReadAll<PjFeature>(settings: settings))
                {
                    var o = new OutputItem();
                    // The sequence is wrapped with fixed flanking residues to give the
                    // flank.sequence.flank peptide form that Percolator reads.
                    o.Peptide = $"A.{pjFeature.Sequence}.A";
                    o.Label = 1;
                    o.Proteins = "Protein";
                    // A "T" prefix for targets and a "D" prefix for decoys keeps entity ids
                    // distinct. This lets results be looked up by PsmId later without target and
                    // decoy ids colliding.
                    o.Id = $"T{pjFeature.Id}";
                    // The scan counter is shared by the target and decoy loops, so every row gets
                    // a unique ScanNr.
                    o.ScanNr = ++scan;

                    foreach (var scoreComponent in config.ScoreComponents)
                    {
                        // The cast needs the property to hold a boxed double; any other type
                        // throws and ends scoring through the catch block.
                        var v = (double)quantColAccessors[scoreComponent].GetValue(pjFeature);

                        o.Features.Add(columnNameIndexDict[scoreComponent.Name], v);
                    }

                    o.SearchName = pjFeature.SearchName;
                    o.RawFile = pjFeature.RawFile;
                    o.Score = pjFeature.Score;

                    outputItems.Add(o);
                }

                foreach (var pjDecoyFeature in EntityDataService.CreateEntityItemReader()
                                                                .ReadAll<PjDecoyFeature>(settings: settings))
                {
                    var o = new OutputItem();
                    o.Peptide = $"A.{pjDecoyFeature.Sequence}.A";
                    // A label of -1 marks the row as a decoy; 1 marks a target.
                    o.Label = -1;
                    o.Proteins = "Protein";
                    o.Id = $"D{pjDecoyFeature.Id}";
                    o.ScanNr = ++scan;

                    foreach (var scoreComponent in config.ScoreComponents)
                    {
                        var v = (double)decoyColAccessors[scoreComponent].GetValue(pjDecoyFeature);

                        o.Features.Add(columnNameIndexDict[scoreComponent.Name], v);
                    }

                    o.SearchName = pjDecoyFeature.SearchName;
                    o.RawFile = pjDecoyFeature.RawFile;
                    o.Score = pjDecoyFeature.Score;
                    o.Proteins = "Protein";
                    outputItems.Add(o);
                }


                SendDebugMessage("Creating Percolator input");

                // Replacement values come from all rows, including rows that the next line
                // removes.
                var repVals = Static.CalculateMedianAndIqrForDictionaries(outputItems.Select(q => q.Features));
                // Rows with three or more infinite features are dropped. The dropped rows get no
                // Percolator result and later receive -99.
                outputItems = outputItems.Where(q => q.Features.Values.Count(double.IsInfinity) <= 2).ToList();
                // Infinite features of either sign get the same finite value, built from repVals
                // with a factor of 1.35. The ReplaceInfinities overload that runs depends on the
                // type of repVals.
                outputItems = outputItems.Select(q => ReplaceInfinities(q, repVals, 1.35)).ToList();
                var csvOptions = new Options { HasHeader = true, Separator = '\t', UseQuotes = false };



                using (var writer = new StreamWriter(Path.Combine(NodeScratchDirectory, "percoInput.txt")))
                {
                    // The header is taken from the first row, so all rows must carry the same
                    // feature columns. If no rows are left, First throws and scoring ends with a
                    // warning.
                    writer.WriteLine(outputItems.First().GetTitleLine());
                    foreach (var outputItem in outputItems)
                    {
                        writer.WriteLine(outputItem.GetLine());
                    }
                }

                var percolatorWrapper = new PercolatorWrapper
                {
                    FilePath = NodeScratchDirectory,
                    InputFileName = "percoInput.txt",
                    OutputFileName = "percoOutput.txt",
                    PercolatorPath = Path.Combine(ServerConfiguration.ToolsDirectory, "Peakjuggler",
                        "percolator.exe"),
                    MessageBroker = this
                };

                SendInfoMessage("Starting Percolator");

                // Percolator reads percoInput.txt from the scratch directory. The input file must
                // be closed before this call, which the using block above ensures.
                var exitCode = percolatorWrapper.Run();

                SendInfoMessage("Finished Percolator");

                // A nonzero exit code switches to the other scoring path in ScoreFeatures and
                // returns without touching the entity scores.
                if (exitCode != 0)
                {
                    SendWarningMessage(
                        "Percolator could not process the dataset. Falling back to other method. See the verbose output for more information");
                    ScoreFeatures(config, true);
                    return;
                }


                SendInfoMessage("Read percolator output");

                // Results are read from separate target and decoy files with the same
                // tab-separated, headed options.
                var percoResults = Serializer.Read<PercolatorResult>(Path.Combine(NodeScratchDirectory, "percoOutput_Target.txt"), csvOptions).ToList();
            // Target is set before the decoy results are appended, so only rows from the target
            // file are flagged.
            percoResults.ForEach(q => q.Target = true);
            percoResults.AddRange(Serializer.Read<PercolatorResult>(Path.Combine(NodeScratchDirectory, "percoOutput_Decoy.txt"), csvOptions));

                // A repeated PsmId makes ToDictionary throw.
                var percoResultDict = percoResults.ToDictionary(q => q.PsmId, q => q);


                // The property with this fixed Guid receives the Percolator score, on both the
                // target and the decoy entity types.
                var forwardAccessor = EntityDataService.GetProperties<PjFeature>()
                        .First(q => q.PropertyDescription.Guid.Equals(new Guid("55BA83C4-6D82-4FD6-B32D-F36262E78CE2")));

                var forPropValues = new EntityPropertyValues<PjFeature>(EntityDataService, forwardAccessor);


                var decoyAccessor = EntityDataService.GetProperties<PjDecoyFeature>()
                    .First(q => q.PropertyDescription.Guid.Equals(new Guid("55BA83C4-6D82-4FD6-B32D-F36262E78CE2")));

                var decPropValues = new EntityPropertyValues<PjDecoyFeature>(EntityDataService, decoyAccessor);

                foreach (var pjFeature in EntityDataService.CreateEntityItemReader()
                    .ReadAll<PjFeature>(settings: settings))
                {
                    var v = percoResultDict.ContainsKey($"T{pjFeature.Id}")
                        ? percoResultDict[$"T{pjFeature.Id}"]
                        : null;

                    // Features with no Percolator result, such as rows dropped for too many
                    // infinities, get -99.
                    if (v == null)
                    {
                        forPropValues.Add(pjFeature, -99.0);
                        config.ForwardScores.Add(-99);
                        continue;
                    }
                    // A NaN score is also stored as -99. The stored value and the list entry
                    // always agree, one per feature in read order.
                    forPropValues.Add(pjFeature, double.IsNaN(v.Score) ? -99.0 : v.Score);
                    config.ForwardScores.Add(double.IsNaN(v.Score) ? -99.0 : v.Score);
                }

                // Writes all target values in one batch, before the decoy pass begins.
                EntityDataService.UpdateItems(forPropValues);

                foreach (var pjFeature in EntityDataService.CreateEntityItemReader()
                    .ReadAll<PjDecoyFeature>())
                {
                    var v = percoResultDict.ContainsKey($"D{pjFeature.Id}")
                        ? percoResultDict[$"D{pjFeature.Id}"]
                        : null;

                    if (v == null)
                    {
                        decPropValues.Add(pjFeature, -99.0);
                        config.DecoyScores.Add(-99);
                        continue;
                    }

                    decPropValues.Add(pjFeature, double.IsNaN(v.Score) ? -99.0 : v.Score);
                    config.DecoyScores.Add(double.IsNaN(v.Score) ? -99.0 : v.Score);
                }

                EntityDataService.UpdateItems(decPropValues);

            }
            catch (Exception ex)
            {
                SendWarningMessage($"Unable to calculate Scores. Error was: {ex.Message}");
                SendDebugMessage($"Stacktrace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    SendDebugMessage(ex.InnerException.Message);
                    SendDebugMessage(ex.InnerException.StackTrace);
                }
            }
        }
        #endregion

        #region utilities

        /// <summary>
        /// Replaces every infinite feature with factor itself, whatever its sign.
        /// </summary>
        private static OutputItem ReplaceInfinities(OutputItem input, double factor = 1, bool switchSign = false)
        {
            foreach (var item in input.Features.Keys.ToList())
            {
                if (double.IsInfinity(input.Features[item])) input.Features[item] = factor;
            }
            return input;
        }

        /// <summary>
        /// Replaces an infinity with the column's value times factor. A column missing from
        /// replacementValues throws KeyNotFoundException.
        /// </summary>
        private static OutputItem ReplaceInfinities(OutputItem input, Dictionary<Column, double> replacementValues,
            double factor = 1, bool switchSign = false)
        {
            foreach (var item in input.Features.Keys.ToList())
            {
                if (double.IsInfinity(input.Features[item]))
                    input.Features[item] = replacementValues[item] * factor;
            }
            return input;
        }

        /// <summary>
        /// Replaces an infinity with Item1 + Item2 × factor. For example, Item1 2.0, Item2 0.8 and
        /// factor 1.35 give 2.0 + 1.08 = 3.08.
        /// </summary>
        private static OutputItem ReplaceInfinities(OutputItem input,
            Dictionary<Column, Tuple<double, double>> replacementValues, double factor = 1, bool switchSign = false)
        {
            foreach (var item in input.Features.Keys.ToList())
            {
                if (double.IsInfinity(input.Features[item]))
                    input.Features[item] = replacementValues[item].Item1 + replacementValues[item].Item2 * factor;
            }
            return input;
        }

        /// <summary>
        /// Works on any object through reflection rather than on OutputItem features. Every public
        /// double property that holds an infinity needs a key in replacementValues.
        /// </summary>
        private static T ReplaceInfinities<T>(T input, Dictionary<System.Reflection.PropertyInfo, double> replacementValues, double factor = 1, bool switchSign = false)
        {


            var props = input.GetType().GetProperties().Where(p => p.PropertyType == typeof(double));
            foreach (var f in props)
            {
                var v = (double)f.GetValue(input);

                if (double.IsInfinity(v))
                {
                    f.SetValue(input, replacementValues[f] * factor);
                }
            }
            return input;
        }

        /// <summary>
        /// Creates a double-valued dynamic property for entity type T, shown with three decimals
        /// and plotted as a continuous histogram.
        /// </summary>
        private PropertyAccessor<T> CreateChildProperty<T>(string name, Guid guid, bool hidden = false) where T : class
        {
            var retVal = PropertyAccessorFactory.CreateDynamicPropertyAccessor<T, double>(
                new PropertyDescription
                {
                    DisplayName = name,
                    Description = name,
                    FormatString = "0.000",
                    Guid = guid
                });

            // Hidden properties are not shown in the grid at all. The others are available through
            // the column chooser.
            retVal.GridDisplayOptions = new GridDisplayOptions()
            {
                DataVisibility = hidden ? GridVisibility.NotVisible : GridVisibility.ColumnChooser,
                TextHAlign = GridCellHAlign.Center
            };

            retVal.PlottingOptions = new PlottingOptions
            {
                PlotType = PlotType.ContinuousHistogram
            };

            // The property is registered under this node's number before it is returned, so the
            // caller gets an accessor that is already in use.
            EntityDataService.RegisterProperty(ProcessingNodeNumber, retVal);
            return retVal;
        }


        /// <summary>
        /// Returns the lowest score at which the running decoy ratio, taken down the list from the
        /// top score, is below cutoff. If no score qualifies, it returns 100.
        /// </summary>
        private double CalculateScoreCutoff(List<double> forwardScores, List<double> decoyScores, double cutoff)
        {
            var scores = new List<FdrObject>();
            scores.AddRange(forwardScores.Select(q => new FdrObject(q, false)));
            scores.AddRange(decoyScores.Select(q => new FdrObject(q, true)));
            // The sort is stable, so among equal scores the targets stay ahead of the decoys,
            // because they were added first.
            scores = scores.OrderByDescending(q => q.Score).ToList();

            var d = 0;

            for (var i = 0; i < scores.Count(); i++)
            {
                var cur = scores[i];
                if (cur.Decoy) d++;
                // Fdr is decoys seen so far divided by rank. For scores 5(T), 4(D), 3(T) and 2(T),
                // this gives 0, 0.5, 0.333 and 0.25.
                cur.Fdr = (double)d / (i + 1);
            }

            scores = scores.OrderBy(q => q.Score).ToList();

            // In ascending order, the first score with Fdr < cutoff is the lowest such score. With
            // the example above and cutoff 0.3, the scores in order are 2 (0.25), 3, 4 and 5, so 2
            // is returned.
            return scores.Any(q => q.Fdr < cutoff) ? scores.First(q => q.Fdr < cutoff).Score : 100;
        }

        #endregion
    }
}
