/*
 * Runs quantification for one kind of identified item T. DoProcessing reads the items, filters
 * them into peaks and groups the peaks by search name into search items with per-file features. It
 * then lets CalcAlignment build a retention-time alignment, collects traces and releases
 * everything. CalcAlignment samples the best-scoring peak pairs across retention-time ranges for
 * each ordered file pair and traces them. It hands pairs with MS/MS identifications in both files
 * to the chosen alignment method and stores that method on _currCore. Cleanup drops the
 * per-result-file configuration and instance only when the configuration allows it.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Alignment;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;
using GARSANO.apQuant.Utils.PeakGrouping;
using MathNet.Numerics.Statistics;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.PD.EntityDataFramework;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;

#endregion

namespace GARSANO.apQuant.Node
{
    public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        /// <summary>
        /// Builds the alignment only when RtCorrection is on; otherwise it returns without touching
        /// _currCore.AlignmentMethod.
        /// </summary>
        private void CalcAlignment<T>(List<SearchItem> searchItems, bool xlink) where T : class
        {
            var alignmentContext = new AlignmentContext<T>();

            if (!RtCorrection.Value)
            {
                return;
            }

            // The cutoff reaches every file and pair filter through FileScope.CutoffHolder; for
            // example, a _minScore of 20 gives a cutoff of 30.
            alignmentContext.scoreCutoff = _minScore * 1.5;

            SendAndLogMessage("Calculating Alignment", true);


            IRtAlignmentMethod tAlign;
            // The comparison is case-sensitive, and any parameter value other than exactly "Rlm"
            // or "Polynom" falls back to Loess.
            if (AlignmentMethodParameter.Value.Equals("Rlm"))
            {
                tAlign = new AlignmentMethodFactory()
                    .GetMethod(AlignmentMethod.Rlm, this);
            }
            else if (AlignmentMethodParameter.Value.Equals("Polynom"))
            {
                tAlign = new AlignmentMethodFactory()
                    .GetMethod(AlignmentMethod.Polynom, this);
            }
            else
            {
                tAlign = new AlignmentMethodFactory()
                    .GetMethod(AlignmentMethod.Loess, this);
            }


            // The order of these IDs sets the order of both pair loops below, so each ordered pair
            // (a, b) and (b, a) is visited separately.
            var files = _currConfig!.SpectrumFiles.Select(q => q.ID).ToList();

            // create min-peaks
            var minPeaks = new List<Peak>();

            foreach (var file1 in files)
            {
                // One FileScope per first file is shared by all its pair scopes, and all of them
                // read the same cutoff.
                var fileScope = new FileScope<T> { CutoffHolder = alignmentContext, SpectrumFileId = file1 };

                foreach (var file2 in files)
                {
                    var pairScope = new FilePairScope<T> { FileFilter = fileScope, SpectrumFileId = file2 };

                    if (file1.Equals(file2))
                    {
                        continue;
                    }

                    var items = searchItems.Where(pairScope.HasMatchingPeak).ToList();

                    // File pairs sharing fewer than 10 matching items add no peaks, and SetMaxTime
                    // is not called for them.
                    if (items.Count < 10)
                    {
                        continue;
                    }

                    // The maximum is taken over every peak of the matching items, not only the
                    // peaks in file1.
                    tAlign.SetMaxTime(file1
                    , items.SelectMany(q => q.GetPeaks().Select(w => w.RetentionTime)).Max());

                    // This stays a lazy query, so each Quantile call below enumerates the peaks
                    // again.
                    var retentionTimes = items.SelectMany(q => q.GetPeaks().Select(w => w.RetentionTime));

                    // Each matching item maps to its best peak pair; Item1 decides the time range
                    // and both items feed the ranking.
                    var peakPairs = items.ToDictionary(q => q, pairScope.FindBestPeakPair);

                    // Steps through quantiles in 0.1 increments; for example, quantile 0.3 selects
                    // pairs whose Item1 time lies between the 30th and 40th percentile of the
                    // matching items' peak times.
                    for (var quantile = 0d; quantile < 1d; quantile += 0.1)
                    {
                        var rangeStart = Statistics.Quantile(retentionTimes, quantile);
                        var rangeEnd = Statistics.Quantile(retentionTimes, quantile + 0.1);

                        // Both bounds are inclusive, so a pair sitting exactly on a boundary is
                        // taken in both adjacent ranges.
                        var pairsInRange = peakPairs.Where(q =>
                            q.Value.Item1.RetentionTime >= rangeStart && q.Value.Item1.RetentionTime <= rangeEnd);

                        if (pairsInRange.Any())
                        {
                            // Pairs are ranked by the weaker of their two scores, highest first, so
                            // a pair counts as low-scoring when either side is low. At most 10
                            // pairs, meaning 20 peaks, are kept per range. Duplicates across file
                            // pairs are not removed here.
                            var highestPeaks = pairsInRange
                                .OrderByDescending(q => Math.Min(q.Value.Item1.MainScore, q.Value.Item2.MainScore))
                                .Take(10)
                                .SelectMany(q => new List<Peak> { q.Value.Item1, q.Value.Item2 });

                            // Peaks from every file pair and range collect into one list before
                            // regrouping.
                            minPeaks.AddRange(highestPeaks);
                        }
                    }
                }
            }

            // The sampled peaks are regrouped into fresh search items, so alignment only works on
            // this subset.
            var searchItemsForAlignment =
                Grouping.GroupPeaksBySearchName(minPeaks);
            if (searchItemsForAlignment.Any())
            {
                foreach (var searchItemForAlignment in searchItemsForAlignment)
                {
                    searchItemForAlignment.CreateFeatures(
                        _currConfig.SpectrumFiles.Select(q => q.ID).ToList(), MatchBetweenRuns.Value);
                }

                var iRtCorrections = new Dictionary<Tuple<int, int>, List<SearchItem>>();

                // Traces the sampled items with no chromatogram list and all three flags off; the
                // file map turns physical paths into spectrum file IDs.
                var searchItemTrace = CollectTraces<T>(searchItemsForAlignment, [], _currConfig.SpectrumFiles.ToDictionary(q => q.FullPhysicalFileName, q => q.ID), false,
                    false, false, xlink);

                foreach (var file1 in files)
                {
                    foreach (var file2 in files)
                    {
                        if (file1 == file2)
                        {
                            continue;
                        }

                        var dict = new Tuple<int, int>(file1, file2);

                        // Each ordered pair gets the traced items whose features in both files
                        // have IdSource "MS/MS"; if the key is already present, the items are
                        // appended instead of replacing them.
                        if (iRtCorrections.ContainsKey(dict))
                        {
                            iRtCorrections[dict].AddRange(searchItemTrace.Where(q =>
                                q.Features.ContainsKey(file1)
                                && q.Features[file1].IdSource == "MS/MS"
                                && q.Features.ContainsKey(file2)
                                && q.Features[file2].IdSource == "MS/MS"
                            ).ToList());
                        }
                        else
                        {
                            iRtCorrections.Add(dict, searchItemTrace.Where(q =>
                                q.Features.ContainsKey(file1)
                                && q.Features[file1].IdSource == "MS/MS"
                                && q.Features.ContainsKey(file2)
                                && q.Features[file2].IdSource == "MS/MS"
                            ).ToList());
                        }
                    }
                }

                // The C12 data points are emptied before Init, so the alignment method receives
                // the items without their trace points.
                foreach (var q in searchItemTrace)
                {
                    foreach (var w in q.Features)
                    {
                        w.Value.FeatureC12.DataPoints.Clear();
                    }
                }

                // Init receives an ID-to-file-name map and the per-pair item lists.
                tAlign
                    .Init(_currConfig.SpectrumFiles.ToDictionary(q => q.ID, q => Path.GetFileName(q.FullPhysicalFileName))
                        , iRtCorrections, false);

                // The core keeps the method, and the temporary collections are cleared afterwards.
                _currCore!.AlignmentMethod = tAlign;
                searchItemTrace.Clear();
                searchItemsForAlignment.Clear();
                iRtCorrections.Clear();
            }
            else
            {
                SendAndLogWarningMessage(
                    "Unable to calculate RT alignment, running without. Usually this is the case if two files don't contain any shared peptide.",
                    true);

                // Turns correction off both on the node parameter and in the core settings, so
                // later steps run unaligned.
                RtCorrection.Value = false;
                _currCore!.Settings.RtCorrection = false;
            }
        }

        /// <summary>
        /// _isDoingWork stays true for the whole run and is reset in the finally block, even after
        /// an early return or an exception.
        /// </summary>
        private void DoProcessing<T>(bool xlink = false) where T : class
        {
            try
            {
                _isDoingWork = true;

                // Only the text before the first ':' is matched against search node display names;
                // for example, "A:B" looks for a node named "A". The check is skipped when
                // _hasCsMs is set.
                if (_searchNodes.All(node => node.DisplayName != PeptideScoreName.Value.Split(':')[0]) && !_hasCsMs)
                {
                    throw new Exception(
                        "Could not find specified Search node [Search node from Parameter: " +
                        PeptideScoreName.Value.Split(':')[0] + "]. Stopping.");
                }


                // Default score components are filled in only when the configuration has none.
                if (!_currConfig!.ScoreComponents.Any())
                {
                    _currConfig.ScoreComponents =
                        AqQuantifierNode.CreateScoreComponents(scoreComponentsToUse);
                }


                var prRsColumn = GetPhosphoRsColumn();
                // PhosphoRs is enabled only when the column exists and the workflow passes
                // IsTherePtmRs.
                _currConfig.PhosphoRs = prRsColumn is not null &&
                                        IsTherePtmRs(ProcessingServices!.CurrentWorkflow!.GetWorkflow());

                SendAndLogVersion();

                SendAndLogMessage("Reading " + typeof(T).ToString().Split('.').Last(), true);
                var items = ReadItems<T>();
                SendAndLogMessage("Done", true);
                // With no spectrum files the run stops here, and the finally block still prepares
                // the configuration for reuse.
                if (!_currConfig.SpectrumFiles.Any())
                {
                    return;
                }

                // The directory is only used in the log message below.
                var traceDir = Path.GetDirectoryName(_currConfig.SpectrumFiles.First().FullPhysicalFileName);

                SendAndLogMessage("creating file in {0}", traceDir!);


                SendAndLogMessage("Collecting Modifications", true);
                var modifications = CollectModifications();

                SendAndLogMessage("Filtering Items", true);

                List<Peak> peaks;
                if (!xlink)
                {
                    // The non-crosslink path requires a List of TargetPeptideSpectrumMatch; any
                    // other type throws, and the catch block below logs it.
                    if (items is not List<TargetPeptideSpectrumMatch> castedList)
                    {
                        throw new Exception("Tried to coerce items of type " + items.GetType().Name + " into List");
                    }
                    

                    peaks = FilterItems(castedList, modifications, prRsColumn!);
                }
                else
                {
                    peaks = FilterItems(items, modifications, prRsColumn!);
                }

                // If filtering leaves no peaks, the node only logs a hint and returns.
                if (!peaks.Any())
                {
                    SendAndLogHintMessage("Received no identified " + typeof(T).ToString().Split('.').Last() +
                                          ". Skipping",
                        true);

                    return;
                }

                items.Clear();

                var searchItems = Grouping.GroupPeaksBySearchName(peaks);

                foreach (var item in searchItems)
                {
                    item.CreateFeatures(_currConfig.SpectrumFiles.Select(q => q.ID).ToList(), MatchBetweenRuns.Value);
                }

                // A second grouping is built from peaks constructed with Peak(q, 5, 50) and is
                // passed to CollectTraces as cpChromatograms.
                var cpChromatograms =
                    Grouping.GroupPeaksBySearchName(peaks.Select(q => new Peak(q, 5, 50)).ToList());

                foreach (var item in cpChromatograms)
                {
                    item.CreateFeatures(_currConfig.SpectrumFiles.Select(q => q.ID).ToList(), MatchBetweenRuns.Value);
                }


                // With a single file, correction is switched off first, so CalcAlignment returns
                // at once.
                if (RtCorrection.Value && _currConfig.SpectrumFiles.Count == 1)
                {
                    RtCorrection.Value = false;
                    _currCore!.Settings.RtCorrection = false;
                    SendAndLogMessage("Only one input file, so RT correction was disabled", true);
                }

                CalcAlignment<T>(searchItems, xlink);

                // sort ions by rt time
                searchItems = searchItems.OrderBy(q => q.GetPeaks().Max(w => w.RetentionTime)).ToList();

                SendAndLogMessage("Collecting Traces", true);


                // The main trace pass uses UseChargeInfo and both true flags; the returned list is
                // only cleared afterwards here.
                var traces = CollectTraces<T>(searchItems, cpChromatograms,
                    _currConfig.SpectrumFiles.ToDictionary(q => q.FullPhysicalFileName, q => q.ID),
                    UseChargeInfo.Value, true, true, xlink);

                // Search items are disposed one by one before the list is cleared.
                foreach (var item in searchItems)
                {
                    item.Dispose();
                }

                searchItems.Clear();

                traces.Clear();
                // Iteration goes back to 0 for the next run on this configuration.
                _currConfig.Iteration = 0;
            }
            catch (Exception e)
            {
                // Exceptions are logged rather than rethrown, so a failed run ends here without
                // propagating.
                SendAndLogErrorMessage("GARSANO-apQuant bailed out. Error Message: {0}, Stacktrace: {1}", e.Message, e.StackTrace!);
                if (e.InnerException != null)
                {
                    SendAndLogErrorMessage("Inner Exception: {0}, Stacktrace {1}", e.InnerException.Message, e.InnerException.StackTrace!);
                    // The outer exception is written once per nested inner level, and only when an
                    // inner exception exists.
                    _currCore!.WriteException(e);
                    if (e.InnerException.InnerException != null)
                    {
                        SendAndLogErrorMessage("Inner Exception: {0}, Stacktrace {1}", e.InnerException.InnerException.Message, e.InnerException.InnerException.StackTrace!);
                        _currCore!.WriteException(e);
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns and the catch.
                _currConfig!.PrepareForReusal();
                _isDoingWork = false;
            }
        }

        private void Cleanup()
        {
            // The workflow is fetched before the AllowCleanup check, so both dictionary removals
            // use its ResultFileName as the key.
            var wf = ProcessingServices!.CurrentWorkflow!.GetWorkflow();

            if (!_currConfig!.AllowCleanup)
            {
                return;
            }


            // The configuration is cleaned and the core disposed before both entries are removed
            // from the dictionaries.
            _currConfig.Cleanup();
            _currCore!.Dispose();
            _configurations!.Remove(wf.ResultFileName);
            _instances!.Remove(wf.ResultFileName);
        }
    }
}
