/*
 * Runs the quantification once the workflow has delivered everything: it reads peptide matches,
 * turns them into peaks, optionally fits a retention-time alignment between files, collects traces
 * for the forward and mapping peak sets, scores them and assigns confidence levels. State is kept
 * per result file in _configurations, and _currConfig is reused across calls until its gate
 * condition is met. The alignment is stored on _currCore before the main trace collection.
 * CreateScoreComponents runs before the scoring calls near the end. Cleanup always runs in the
 * finally block, but the early gate return happens before the try and skips it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.Peakjuggler.Utils.FileTypes;
using GARSANO.Peakjuggler.Utils.PeakGrouping;
using GARSANO.Peakjuggler.Core.Alignment;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using GARSANO.Peakjuggler.Core;
using GARSANO.Peakjuggler.Utils;
using MathNet.Numerics.Statistics;

namespace GARSANO.Peakjuggler.Node2
{
    public partial class PeakjugglerNode 
    {
        private void ReadAndProcessSpectra(IProcessingNode sender)
        {
            var workflow =
                Thermo.Magellan.BL.Data.Utils.IWorkflowExtensions.GetWorkflow
                    (ProcessingServices.CurrentWorkflow);

            // Each result file name gets its own Configuration, so repeated calls from parent
            // nodes of the same workflow accumulate into one shared object.
            if (_configurations.ContainsKey(workflow.ResultFileName))
            {
                _currConfig = _configurations[(workflow.ResultFileName)];
            }
            else
            {
                _currConfig = new Configuration();
                _configurations.Add(workflow.ResultFileName, _currConfig);
            }

            if (IsValidatorNode(sender.ProcessingNodeInfo) || IsSearchNode(sender.ProcessingNodeInfo))
            {
                // Only calls from search or validator nodes advance the iteration counter; other
                // senders leave it unchanged.
                _currConfig.Iteration++;
            }

            // Processing starts only when all spectrum files and assignments have arrived, enough
            // iterations have been counted, and the sender is a search or validator node. Example:
            // with 3 parent nodes and 1 search node info, Math.Max(2, 1) = 2, so the second
            // qualifying call passes.
            if (!(_currConfig.AllSpectrumFilesReceived && _currConfig.Iteration >= Math.Max(ProcessingNodeInfo.ParentNodes.Count() - 1, _currConfig.SearchNodeInfos.Count) && _currConfig.AllAssignmentsRecieved) || !IsSearchNode(sender.ProcessingNodeInfo) && !IsValidatorNode(sender.ProcessingNodeInfo))
            {
                return;
            }

            try
            {
                // WaitOne(0) tests the barrier without blocking. If it is taken, a message is sent
                // first and then the call blocks until the barrier is free.
                if (!SingleBarrierJustOneInstance.WaitOne(0))
                {
                    SendInfoMessage("Waiting finish of other GARSANO-apQuant instance", true);
                    SingleBarrierJustOneInstance.WaitOne();
                }

                var watch = Stopwatch.StartNew();

                // Score components are created here, before FilterItems and the later
                // ScoreFeatures or ScoreFeaturesPercolator calls.
                CreateScoreComponents(_currConfig);
                
                _currConfig.PhosphoRs = FindPtmRs(workflow);
                
                // If the file version attribute can't be read, the exception is swallowed and the
                // start message is sent without a version.
                try
                {
                    // get version name
                    AssemblyFileVersionAttribute versionAttribute =
                        (AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true).First();

                    SendInfoMessage("Start GARSANO-apQuant Version {0}", versionAttribute.Version);
                }
                catch (Exception)
                {
                     SendInfoMessage("Start GARSANO-apQuant");
                }

                // Only the search nodes collected in _currConfig.SearchNodeInfos are read.
                var peptideItemReader =
                    ProcessingServices.PeptideSpectrumMatchService.GetPeptideItemReader(
                        workflow, _currConfig.SearchNodeInfos.ToList());

                SendInfoMessage("Reading Peptides");
                var peptideItems = peptideItemReader.ReadPeptideItems().ToList();
                SendInfoMessage("Done");

                var customDataFields = ProcessingServices.CustomDataService.GetAllCustomDataFields(workflow.ID);

                // This return is inside the try, so the finally block still sets AllowCleanup and
                // calls Cleanup.
                if (!_currConfig.SpectrumFiles.Any())
                    return;

                // The directory of the first spectrum file is reported as the output location.
                string dir = Path.GetDirectoryName(_currConfig.SpectrumFiles.First().FullPhysicalFileName);

                SendInfoMessage("creating file in {0}", dir);

                // The column map is built from the workflow's custom data fields and is passed to
                // FilterItems with the modifications.
                Dictionary<int, string> rsColumn = GetPhosphoRsColumn(customDataFields);

                
                SendInfoMessage("Collecting Modifications");
                List<string> modifications = new List<string>();
                foreach (ProcessingNodeInfo info in _currConfig.SearchNodeInfos)
                {
                    modifications.AddRange(CollectModifications(info));
                }
                // Empty modification names returned by CollectModifications are dropped before
                // filtering.
                modifications.RemoveAll(q => q.Equals(""));


                SendInfoMessage("Filtering Items");
                // If filtering leaves no peaks, a warning is sent and processing stops; the
                // finally block still runs cleanup.
                var allPeaks = FilterItems(peptideItems, modifications, rsColumn);
                if (!allPeaks.Any())
                {
                    SendWarningMessage("Recieved no identified PSMS. Aborting");
                    return;
                }
                
                // The raw peptide items aren't needed once they have been turned into peaks.
                peptideItems.Clear();
                
                var searchItems = Grouping.GroupPeaksBySearchName(allPeaks);

                foreach (SearchItem item in searchItems)
                {
                    // Features are keyed by bare file name, without a directory, for every
                    // spectrum file.
                    item.CreateFeatures(_currConfig.SpectrumFiles.Select(q => Path.GetFileName(q.FullPhysicalFileName)).ToList());
                }

                // A second peak set is built by passing each peak to the Peak constructor with
                // arguments 5 and 50. Later it is traced with the final flag set, under the "Decoy
                // Traces" message.
                var mappingPeakList = allPeaks.Select(q => new Peak(q, 5, 50)).ToList();

                var mappingSearchItems = Grouping.GroupPeaksBySearchName(mappingPeakList);

                foreach (SearchItem item in mappingSearchItems)
                {
                    item.CreateFeatures(_currConfig.SpectrumFiles.Select(q => Path.GetFileName(q.FullPhysicalFileName)).ToList());
                }


                //Check if there are more than one file
                if (RtCorrection.Value && _currConfig.SpectrumFiles.Count == 1)
                {
                    RtCorrection.Value = false;
                    _currCore._settings.RtCorrection = false;
                    SendInfoMessage("Only one input file, so RT correction was disabled");                        
                }

                Stopwatch alignmentTime = Stopwatch.StartNew();

                if (RtCorrection.Value)
                {
                    double scoreCutoff = MinScore.Value*1.5;

                    SendInfoMessage("Calculating Alignment");
                    IRtAlignmentMethod alignmentMethod;
                    

                    // Any value other than "Rlm" or "Polynom" falls through to Loess.
                    if (AlignmentMethodParameter.Value.Equals("Rlm"))
                        alignmentMethod =
                            new AlignmentMethodFactory().GetMethod(AlignmentMethod.Rlm, this);
                    else if (AlignmentMethodParameter.Value.Equals("Polynom"))
                        alignmentMethod =
                            new AlignmentMethodFactory().GetMethod(AlignmentMethod.Polynom, this);
                    else
                        alignmentMethod =
                            new AlignmentMethodFactory().GetMethod(AlignmentMethod.Loess, this);


                    var fileNames = _currConfig.SpectrumFiles.Select(q => Path.GetFileName(q.FullPhysicalFileName)).ToList();
                    var peakList = new List<Peak>();

                    foreach (string file1 in fileNames)
                    {
                        foreach (string file2 in fileNames)
                        {
                            if(file1.Equals(file2))
                                continue;

                            // Keeps search items whose peaks span at most 10 in retention time,
                            // from their earliest to their latest peak. For example, peaks at 30.2
                            // and 38.0 pass, but 30 and 45 do not. A file pair is skipped when
                            // fewer than 10 items qualify.
                            var comparedItems =
                                searchItems.Where(q => q.GetPeaks().Select(w => w.RetentionTime).Max() - q.GetPeaks().Select(w => w.RetentionTime).Min() <= 10).ToList();

                            if(comparedItems.Count < 10)
                                continue;

                            var maxTime = 
                                comparedItems.SelectMany(
                                    q => q.GetPeaks().Select(w => w.RetentionTime)).Max();
                            // The maximum is taken over the retention times of all qualifying
                            // items and is registered for file1.
                            alignmentMethod.SetMaxTime(file1, maxTime);

                            var times =
                                    comparedItems.SelectMany(
                                    q => q.GetPeaks().Select(w => w.RetentionTime));


                            // Each qualifying item maps to its peak in file1 and its peak in
                            // file2, with both fetched through GetPeak(file, 5, 50).
                            var dictonary = comparedItems.Select(q=>q).ToDictionary(q => q,
                                    q => new Tuple<Peak, Peak>(q.GetPeak(file1, 5, 50), q.GetPeak(file2, 5, 50)));


                                // The loop steps through the retention-time distribution in slices
                                // of 0.1 quantile. In each slice it keeps at most 10 items whose
                                // file1 peak falls inside the bounds, which spreads the alignment
                                // anchors over the whole run. Both bounds are inclusive, so an
                                // item on a boundary can be picked in two neighbouring slices.
                                for (double i = 0; i < 1; i = i + 0.1)
                                {
                                    var from =  times.Quantile(i);
                                    var to = times.Quantile(i+0.1);

                                    var inter =
                                        dictonary.Where(
                                            q => q.Value.Item1.RetentionTime >= from && q.Value.Item1.RetentionTime <= to);

                                    if(inter.Any()){
                                    // Items are ordered descending by the weaker of the two
                                    // matches' main scores before taking 10.
                                    var taken =
                                        inter.OrderByDescending(q=>Math.Min(q.Value.Item1.MainScore,q.Value.Item2.MainScore)).Take(10);

                                        // Both peaks of each chosen pair go into the anchor list,
                                        // which is regrouped by search name below.
                                        var items= taken.SelectMany(q=>new List<Peak>{q.Value.Item1,q.Value.Item2});

                                        peakList.AddRange(items);
                                    }
                                }

                        }
                    }

                    var groups = Grouping.GroupPeaksBySearchName(peakList);
                    if (groups.Any())
                    {
                        foreach (SearchItem item in groups)
                        {
                            item.CreateFeatures(_currConfig.SpectrumFiles.Select(q => Path.GetFileName(q.FullPhysicalFileName)).ToList());
                        }

                        var compareItems = new Dictionary<Tuple<string,string>, List<SearchItem>>();

                        // The anchor groups are traced with all four flags false.
                        var collTraces = CollectTraces(groups, _currConfig.SpectrumFiles.Select(q => q.FullPhysicalFileName).ToList(), false, false,false,false);

                        // Each ordered file pair, such as (a, b) and separately (b, a), gets the
                        // traces identified by MS/MS in both files. These are the training data
                        // for the alignment.
                        foreach (string name in fileNames){                        
                            foreach (string name2 in fileNames)
                            {                   
                                if(name == name2)
                                    continue;

                                Tuple<string, string> key = new Tuple<string, string>(name, name2);

                                if (compareItems.ContainsKey(key))
                                {
                                    compareItems[key].AddRange(
                                        collTraces.Where(
                                            q =>
                                            q.Features[name].IdSource == "MS/MS" && q.Features[name2].IdSource == "MS/MS")
                                            .ToList());
                                }
                                else
                                {
                                    compareItems.Add(new Tuple<string, string>(name, name2),
                                        collTraces.Where(
                                            q =>
                                            q.Features[name].IdSource == "MS/MS" &&  q.Features[name2].IdSource == "MS/MS")
                                            .ToList());
                                }
                            }
                        }

    
                        // The C12 data points are cleared before Init, so the alignment is
                        // initialised from features that no longer hold those points.
                        foreach (SearchItem item in collTraces)
                        {
                            foreach (KeyValuePair<string, Feature> feature in (item.Features))
                            {
                                feature.Value.FeatureC12.DataPoints.Clear();
                            }
                        }
                        alignmentMethod.Init(compareItems, false);
                        // The fitted method is stored on the core; the working collections are
                        // then cleared.
                        _currCore.AlignmentMethod = alignmentMethod;
                        collTraces.Clear();
                        groups.Clear();
                        compareItems.Clear();
                    }
                    else
                    {
                        // No anchor groups means no pair had enough shared, tightly eluting items.
                        // RT correction is then switched off in both places, as in the single-file
                        // case.
                        SendWarningMessage("Unable to calculate RT alignment, running without. Usually this is the case if two files don't contain any shared peptide.");
                        RtCorrection.Value = false;
                        _currCore._settings.RtCorrection = false;
                    }
                }
                
                // Search items are sorted by the latest retention time among their peaks before
                // tracing.
                searchItems = searchItems.OrderBy(q => q.GetPeaks().Max(w => w.RetentionTime)).ToList();
                
                SendInfoMessage("Collecting Traces");
                // The returned trace list is only cleared, and each search item is disposed after
                // this call.
                var traces = CollectTraces(searchItems, _currConfig.SpectrumFiles.Select(q => q.FullPhysicalFileName).ToList(), UseChargeInfo.Value, true, true, false);

                foreach (SearchItem item in searchItems)
                {
                    item.Dispose();
                }
                searchItems.Clear();

                traces.Clear();

                SendInfoMessage(string.Format("Collecting Decoy Traces {0}", mappingSearchItems.Count()));
                // The mapping peak set is traced with the same charge and flag settings as the
                // main pass, but with the final flag set to true.
                var traces2 = CollectTraces(mappingSearchItems, _currConfig.SpectrumFiles.Select(q => q.FullPhysicalFileName).ToList(), UseChargeInfo.Value,true,true,true);
                
                mappingSearchItems.Clear();
                
                SendInfoMessage("Calculating Areas");

                // This timer covers the alignment and both tracing passes, not scoring.
                alignmentTime.Stop();
                SendInfoMessage("It took me {0} seconds to finish the task",
                    alignmentTime.Elapsed);
                
                Stopwatch scoringWatch = Stopwatch.StartNew();

                // Only the exact string "sum" selects ScoreFeatures. Any other value uses the
                // Percolator path.
                if (ScoringMethod.Value.Equals("sum"))
                {
                    ScoreFeatures(_currConfig, true);
                }
                else
                {
                    ScoreFeaturesPercolator(_currConfig);
                }

                //Scoring by combining decoy and forward hits
                _currConfig.medCuttof = CalculateScoreCutoff(_currConfig.ForwardScores, _currConfig.DecoyScores, 0.05);
                // Two cutoffs are derived from the forward and decoy score lists, the medium one
                // at 0.05 and the high one at 0.01. AddConfidence then applies both, along with
                // the SetArealessToLow option.
                _currConfig.highCuttof = CalculateScoreCutoff(_currConfig.ForwardScores, _currConfig.DecoyScores, 0.01);

                AddConfidence(_currConfig.medCuttof, _currConfig.highCuttof, SetArealessToLow.Value);

                watch.Stop();
                // The counter is reset so the gate at the top needs a fresh round of search or
                // validator calls before the next run.
                _currConfig.Iteration = 0;

                // Days are folded into the hour field. For example, 1 day and 2 hours is shown as
                // 26.
                SendInfoMessage("GARSANO-apQuant finished in {0}:{1}:{2}",
                    watch.Elapsed.Hours + 24 * watch.Elapsed.Days, watch.Elapsed.Minutes,
                    watch.Elapsed.Seconds);
                SendAndLogTotalExecutionTime(watch.Elapsed);
                // The finish event carries an empty result array.
                FireProcessingFinishedEvent(new ResultsArguments(new string[0]));

            }
            catch (Exception ex)
            {
                // Messages are logged for the exception and up to two nested inner exceptions.
                // WriteException is called only when an inner exception exists, and it receives
                // the outer exception each time.
                SendErrorMessage("GARSANO-apQuant bailed out. Error Message: {0}, Stacktrace: {1}", ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                {
                    SendErrorMessage("Inner Exception: {0}, Stacktrace {1}", ex.InnerException.Message,
                        ex.InnerException.StackTrace);
                    _currCore.WriteException(ex);

                    if (ex.InnerException.InnerException != null)
                    {
                        SendErrorMessage("Inner Exception: {0}, Stacktrace {1}", ex.InnerException.InnerException.Message,
                       ex.InnerException.InnerException.StackTrace);

                        _currCore.WriteException(ex);
                    }
                }
            }
            finally
            {
                // Cleanup is allowed and run after a normal finish, after any return inside the
                // try, and after an error.
                _currConfig.AllowCleanup = true;
                Cleanup();
            }
        }
    }
}
