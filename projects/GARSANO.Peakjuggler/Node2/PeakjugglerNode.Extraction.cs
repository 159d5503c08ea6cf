/*
 * Reads MS1 spectra from several spectrum files in parallel. For each search item, it collects the
 * centroids that fit the item's C12 m/z and, when collectC13 is set, its C13 m/z, inside a
 * retention-time window computed for each file. Windows come either from the item's own retention
 * time or from its peaks mapped between files by the alignment method. That mapping can be limited
 * to peaks from files whose factor options match. Each file's task counts an item once its window
 * has closed, and the task whose increment brings the item's Finished field to the number of files
 * adds it to finishedItems. Worker tasks are started before reading begins, and when items are
 * persisted a one-minute timer calls WriteItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.Constants;
using Thermo.Magellan.BL.Data.Parameters;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Processing.ParameterServices;
using Thermo.Magellan.BL.Processing.Parameters.Base;
using Thermo.Magellan.BL.Processing.ProcessingNodes;
using Thermo.Magellan.BL.Processing.ProcessingNodes.Util.BaseClasses;
using Thermo.Magellan.BL.Processing.ProcessingNodes.Util.ResultProcessors.SimpleSink;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.ProjectManagement.Interfaces;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.Utilities.Notification;
using GARSANO.Peakjuggler.Core;
using System.IO;
using GARSANO.Peakjuggler.Utils;
using GARSANO.Peakjuggler.Utils.FileTypes;
using MathNet.Numerics.Statistics;
using GARSANO.Peakjuggler.Quant;
using System.Collections.Concurrent;
using Thermo.Magellan.StudyManagement.DataObjects;
using System.Threading.Tasks;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Core.SpectrumRefinement;

namespace GARSANO.Peakjuggler.Node2
{
    public partial class PeakjugglerNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, GARSANO.Peakjuggler.Core.Interfaces.IMessageBroker
    {
        #region Observer extraction

        /// <summary>
        /// decoy is passed only to WriteItems. persistItems turns on the timer, the wait on
        /// finishedItems and the deisotoping path. items is shared by every file's task, and each
        /// task filters its own copy.
        /// </summary>
        protected virtual void ReadDataAsync(bool decoy, bool persistItems, List<String> files, List<SearchItem> items)
        {
            // Stays empty unless the conditions below hold; an empty dictionary sends the aligned
            // branch down the unfractionated path.
            var fileFractionDictionary = new Dictionary<string, Tuple<FactorOption, FactorOption>>();
            if (persistItems && _currCore.AlignmentMethod != null)
            {
                // The fraction factor is the parent of the factor value whose string is "Batch".
                // The grouping factor comes from a selected "Treatment" value, falling back to
                // "Condition".
                var fractionFactor = _currCore.QuantificationFactorCollection.factors.FirstOrDefault(q => q.ValueString.Equals("Batch"))?.ParentFactor;
                var groupingFactor = (_currCore.SelectedQuantificationFactors.FirstOrDefault(q => q.ValueString.Equals("Treatment")) != null)
                                ? _currCore.SelectedQuantificationFactors.FirstOrDefault(q => q.ValueString.Equals("Treatment")).ParentFactor
                                : _currCore.SelectedQuantificationFactors.FirstOrDefault(q => q.ValueString.Equals("Condition"))?.ParentFactor;

                // Both factors must exist, and the fraction factor must also be one of the
                // selected quantification factors.
                if (fractionFactor != null && groupingFactor != null && _currCore.SelectedQuantificationFactors.Any(q => q.ParentFactor.Equals(fractionFactor)))
                {
                    // Keys are spectrum file names, looked up later with the name of the file
                    // being read and with each peak's SpectrumFile. First throws if a file has no
                    // value for either factor.
                    fileFractionDictionary = _currCore.spectrumFiles.ToDictionary(q => q.filename, q => new Tuple<Thermo.Magellan.StudyManagement.DataObjects.FactorOption, Thermo.Magellan.StudyManagement.DataObjects.FactorOption>(
                        q.assignedFactorValues.First(qq => qq.Factor.Equals(fractionFactor)).Option,
                        q.assignedFactorValues.First(qq => qq.Factor.Equals(groupingFactor)).Option));
                }
            }

            // Copied into locals before the parallel loop.
            var useChargeInfo = this.UseChargeInformation.Value;
            // C13 centroids are collected only when this flag is set.
            var collectC13 = _currCore.MS1Quantitation_isLF;

            #region spawn tasks

            // Without persistItems this timer is created but never enabled and gets no handler.
            var timer = new System.Timers.Timer();
            if (persistItems)
            {
                // Every 60000 ms the Elapsed handler calls WriteItems(decoy) on a thread-pool
                // thread while reading goes on.
                timer = new System.Timers.Timer(60000) { Enabled = true };
                timer.Elapsed += (cs, ce) => WriteItems(decoy);
            }
            var tasks = new List<Task>();

            // One worker task per configured processor thread, started before any file is opened.
            // workerId is copied so each lambda keeps its own index instead of the shared loop
            // variable.
            for (var i = 0; i < ProcessorThreads.Value; i++)
            {
                var workerId = i;
                tasks.Add(Task.Run(() => ProcessItems(persistItems, workerId)));
            }

            // Each file runs in its own parallel iteration. items, their Finished counters and
            // finishedItems are shared across iterations, while queryRTs, fileItems and finished
            // are local to one file.
            Parallel.ForEach(files, file =>
            {
                // Number of items this file's task added to finishedItems, reported in the closing
                // message.
                var finished = 0;
                using (var reader = ProcessingServices.SpectrumFileReaderFactory.CreateSpectrumFileReader(file))
                {
                    SendInfoMessage(string.Format("Started reading file {0}", Path.GetFileName(file)), new object[0]);
                    if (reader != null)
                    {
                        reader.Open(file);
                        var filename = Path.GetFileName(file);

                        // Only MS1 spectra pass this filter.
                        var filter = new SpectrumFilter();
                        filter.SetMSOrderFilter(EqualityConditionOperator.EqualTo, MSOrderType.MS);
                        // Items with charge zero or below are dropped before any window is built;
                        // this builds a new list for this file's task only, so later
                        // removals touch this task's copy.
                        var fileItems = items.Where(q => q.Charge > 0).ToList();

                        // Maps each item to its inclusive retention-time window in this file; an
                        // entry is removed once its window closes.
                        var queryRTs = new Dictionary<SearchItem, Tuple<double, double>>();
                        if (_currCore.AlignmentMethod == null)
                        {
                            // Without alignment the window is the item's retention time plus or
                            // minus 2, e.g. 30.5 gives 28.5 to 32.5.
                            queryRTs = fileItems.ToDictionary(q => q, q => new Tuple<double, double>(q.RetentionTime - 2, q.RetentionTime + 2));
                        }
                        else
                        {
                            if (fileFractionDictionary.Any()) // fractionated
                            {
                                // Options of the file being read, compared below with those of
                                // each peak's file.
                                var feature1f = fileFractionDictionary[filename];

                                foreach (var item in fileItems)
                                {
                                    var otherRTs = new List<double>();
                                    // Peaks measured in this file keep their own retention times.
                                    otherRTs.AddRange(item.GetPeaks().Where(q => q.SpectrumFile.Equals(filename)).Select(q => q.RetentionTime));

                                    foreach (var peak in item.GetPeaks().Where(q => !q.SpectrumFile.Equals(filename)))
                                    {
                                        var feature2f = fileFractionDictionary[peak.SpectrumFile];
                                        // Peaks from another file are used only when both files
                                        // share the first factor option and their second option
                                        // values, parsed as integers, differ by at most one.
                                        // Example: values 3 and 4 match, 3 and 5 do not. A
                                        // non-numeric value does not match.
                                        if (feature1f.Item1 == feature2f.Item1 && int.TryParse(feature1f.Item2.ValueString, out var group1) && int.TryParse(feature2f.Item2.ValueString, out var group2) && Math.Abs(group1 - group2) <= 1)
                                        {
                                            // The peak's time is converted by CalcOtherRt from its
                                            // own file to the file being read.
                                            otherRTs.Add(_currCore.AlignmentMethod.CalcOtherRt(peak.SpectrumFile, filename, peak.RetentionTime));
                                        }
                                    }

                                    // Window spans all collected times with 2 added on each side.
                                    // Example: an own peak at 10.0 and a converted peak at 12.5
                                    // give 8.0 to 14.5.
                                    if (otherRTs.Any())
                                        queryRTs.Add(item, new Tuple<double, double>(otherRTs.Min() - 2, otherRTs.Max() + 2));
                                    else
                                    {
                                        // An item with no usable peak gets no window in this file,
                                        // so it is counted for this file at once. If that brings
                                        // Finished to the file count, it goes straight to
                                        // finishedItems.
                                        if (Interlocked.Increment(ref item.Finished) == files.Count)
                                        {
                                            finishedItems.Add(item);
                                            finished++;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (var item in fileItems)
                                {
                                    // Unfractionated case: every peak of the item is used,
                                    // converted to this file's time scale unless it was measured
                                    // here.
                                    var otherRTs = item.GetPeaks().Select(q => q.SpectrumFile.Equals(filename)
                                        ? q.RetentionTime
                                        : _currCore.AlignmentMethod.CalcOtherRt(q.SpectrumFile, filename, q.RetentionTime)).ToList();
                                    queryRTs.Add(item, new Tuple<double, double>(otherRTs.Min() - 2, otherRTs.Max() + 2));
                                }
                            }
                        }

                        // The reader is limited to the span from the earliest window start to the
                        // latest window end. The filter is set only when queryRTs is not empty.
                        if (queryRTs.Any())
                        filter.SetRetentionTimeFilter(EqualityConditionOperator.EqualTo,
                            new Thermo.Magellan.Utilities.Range<double>(queryRTs.Values.Min(q => q.Item1),
                            queryRTs.Values.Max(q => q.Item2)));
                        // Used only as the total in progress messages.
                        var maxScans = reader.LastSpectrumNumber;

                        try
                        {
                            foreach (var spectrum in reader.ReadFilteredSpectra(filter))
                            {
                                // While persisting, reading pauses in 10 s steps as long as
                                // finishedItems holds more than MaxItemsInQueue items.
                                while (persistItems && finishedItems.Count > MaxItemsInQueue.Value)
                                {
                                    SendDebugMessage(string.Format("Extraction is waiting, {0} items in the queue", finishedItems.Count), new object[0]);
                                    Thread.Sleep(10000);
                                }

                                // Progress is reported only for spectra whose ID is a multiple of
                                // 1000 and that pass the filter.
                                if (spectrum.Header.SpectrumID % 1000 == 0)
                                    SendTemporaryMessage(string.Format("File {0}: Scan {1}/{2}",
                                        filename, spectrum.Header.SpectrumID, maxScans), new object[0]);

                                // Selects items whose window contains the spectrum's first
                                // retention time, with both ends inclusive.
                                foreach (var item in queryRTs.Where(q =>
                                        q.Value.Item1 <= spectrum.Header.RetentionTimes.First() &&
                                        q.Value.Item2 >= spectrum.Header.RetentionTimes.First()).Select(q => q.Key))
                                {
                                    // Items without a feature for this file are skipped for this
                                    // spectrum, and the file name is written to the console.
                                    if (!item.Features.ContainsKey(filename))
                                    {
                                        Console.WriteLine(filename);
                                        continue;
                                    }

                                    // Raw centroids are matched unless deisotoping is on and items
                                    // are persisted.
                                    if (!this.UseDeisotoping.Value || !persistItems)
                                    {
                                        this.AddFittingCentroids(item.Features[filename].FeatureC12, item.Features[filename].MzC12,
                                            this.MassTolerance.Value, spectrum.PeakCentroids, item.Charge,
                                            spectrum.Header.RetentionTimes.First(), useChargeInfo);
                                        if (collectC13)
                                            this.AddFittingCentroids(item.Features[filename].FeatureC13, item.Features[filename].MzC13,
                                           this.MassTolerance.Value, spectrum.PeakCentroids, item.Charge,
                                           spectrum.Header.RetentionTimes.First(), useChargeInfo);
                                    }
                                    else
                                    {
                                        // DeisotopeSpectrum fills both collections through ref.
                                        // The first feeds the C12 feature and the second the C13
                                        // feature.
                                        MassCentroidCollection massCentroIDs = null;
                                        MassCentroidCollection other = null;
                                        Deisotoping.DeisotopeSpectrum(spectrum.PeakCentroids, ref massCentroIDs, ref other, 6, DeisotopingTolerance.Value);
                                        this.AddFittingCentroids(item.Features[filename].FeatureC12, item.Features[filename].MzC12,
                                            this.MassTolerance.Value, massCentroIDs, item.Charge,
                                            spectrum.Header.RetentionTimes.First(), useChargeInfo);
                                        if (collectC13)
                                            this.AddFittingCentroids(item.Features[filename].FeatureC13, item.Features[filename].MzC13,
                                           this.MassTolerance.Value, other, item.Charge,
                                           spectrum.Header.RetentionTimes.First(), useChargeInfo);
                                    }
                                }
                                // Closes every item whose window ends at or before this spectrum's
                                // time. An item whose end equals that time has already received
                                // this spectrum above.
                                var toFinish = new List<SearchItem>();
                                var itemsTmp = queryRTs.Where(q =>
                                        q.Value.Item2 <=
                                         spectrum.Header.RetentionTimes.First()).Select(q => q.Key).ToList();
                                foreach (var item in itemsTmp)
                                {
                                    // Interlocked keeps concurrent counts from different files
                                    // from being lost. Only the increment that returns exactly
                                    // files.Count queues the item, so it is queued once.
                                    if (Interlocked.Increment(ref item.Finished) == files.Count)
                                        toFinish.Add(item);
                                    // After removal, later spectra no longer match the item and
                                    // the leftover loop does not count it again.
                                    queryRTs.Remove(item);
                                }

                                // An item is handed to the workers only once every file has
                                // counted it, that is when Finished reaches files.Count, by the
                                // file whose increment reaches it; one
                                // increment comes from each file, either here or in the leftover
                                // loop after the read.
                                foreach (var item in toFinish.Where(q => q.Finished >= files.Count).ToList())
                                {
                                    fileItems.Remove(item);
                                    toFinish.Remove(item);
                                    finishedItems.Add(item);
                                    finished++;
                                }


                                // Items left in toFinish are held there; reading stalls while more
                                // than MaxItemsInQueue of them
                                // wait, and they are re-checked every five seconds.
                                while (toFinish.Count > MaxItemsInQueue.Value)
                                {
                                    SendDebugMessage(string.Format("{0} items wait for completion, waiting", toFinish.Count), new object[0]);
                                    Thread.Sleep(5000);
                                    foreach (var item in toFinish.Where(q => q.Finished >= files.Count).ToList())
                                    {
                                        fileItems.Remove(item);
                                        toFinish.Remove(item);
                                        finishedItems.Add(item);
                                        finished++;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An error ends this file's spectrum loop. The items still open are
                            // then counted by the loop below, so other files can still complete
                            // them.
                            this.SendWarningMessage(string.Format("Error reading file {0}", file), new object[0]);
                            this.SendDebugMessage(e.Message, new object[0]);
                            this.SendDebugMessage(e.StackTrace, new object[0]);
                        }

                        // Counts, for this file, items whose windows had not closed when reading
                        // stopped, such as windows ending after the file's last MS1 scan.
                        if (queryRTs.Any())
                        {
                            foreach (var item in queryRTs.Select(q => q.Key).ToList())
                            {
                                // Same rule as during reading: only the increment that reaches
                                // files.Count adds the item to finishedItems.
                                var counted = Interlocked.Increment(ref item.Finished);
                                queryRTs.Remove(item);
                                if (counted == files.Count)
                                {
                                    finishedItems.Add(item);
                                    finished++;
                                }
                            }
                        }
                    }
                    // The count covers only items this file's task completed, not all items whose
                    // windows it read.
                    SendInfoMessage(string.Format("Finished reading file {0} ({1} items)", Path.GetFileName(file), finished), new object[0]);
                }
            });
            #endregion
        }
        #endregion
    }
}
