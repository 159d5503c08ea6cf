/*
 * Calc<T> extracts per-item signal from one spectrum file for target and decoy search items. It
 * gives each item a retention-time window of ±2 around its peaks, mapped into this file's time
 * scale when an alignment method is set and limited to compatible fractions when fractions are
 * defined. It then reads the spectra covering all windows, mass-corrects their centroids and adds
 * matching centroids to each item's C12 and optional C13 feature for this file. Each item with
 * peaks carries a Finished counter shared by all files; each run adds one, and the run that brings
 * it to the file count puts the item into _finishedItems or _finishedDecoyItems.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Core.SpectrumRefinement;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils.Xic;
using GARSANO.apQuant.Utils.FileTypes;

using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Solvers;


using Thermo.Magellan.BL;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;

using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Data;

using Thermo.Magellan.MassSpec;
using Thermo.Magellan.StudyManagement.DataObjects;
using Thermo.Magellan.Processing.Workflows;
using Thermo.PD.EntityDataFramework;

using Thermo.Magellan.Services.Interfaces;

using System.Threading;
using Thermo.Magellan.Services;
using System.Collections.Concurrent;

namespace GARSANO.apQuant.Node
{
    /// <summary>
    /// Processing node for the apQuant nodes
    /// </summary>
    public partial class ApQuantNode : ProcessingNode,
        IResultsObserver,
        IResultsSink<IList<SpectrumFile>>,
        GARSANO.apQuant.Core.Interfaces.IMessageBroker
    {
        /// <summary>
        /// Runs once per spectrum file. T only chooses the mass tolerance, and fileToId serves only
        /// as the file count that completes an item. Returns the number of spectra read.
        /// </summary>
        private int Calc<T>(List<SearchItem> items,
            List<SearchItem> decoyItems,
            Dictionary<string, int> fileToId,
            bool useChargeInfo,
            bool collectC13,
            bool persistItems,
            Dictionary<int, Tuple<FactorOption, FactorOption>> fileFractionDictionary,
            int fileId,
            SpectrumFilter spectrumFilter,
            string file, IMassSpectrumSource rawFileReader) where T : class
        {
            // Counts spectra read, not features: it rises once per spectrum whether or not any
            // item matched.
            var inFeature = 0;
            // Items without peaks would make Min/Max throw below, so they are dropped; this run
            // neither searches nor counts them. ToList makes local copies, so later Remove calls
            // leave the caller's lists untouched.
            items = items.Where(q => q.GetPeaks().Any()).ToList();
            decoyItems = decoyItems.Where(q => q.GetPeaks().Any()).ToList();


            // The key pairs an item with true for a target or false for a decoy; the value is its
            // (start, end) window in this file's retention time.
            Dictionary<Tuple<SearchItem, bool>, Tuple<double, double>> searchItems = new();

            //if there is no alignment, we simply select all items
            if (_currCore.AlignmentMethod is null)
            {
                // Peaks from all files are used unmapped, e.g. peaks at 10.5 and 12.0 give the
                // window 8.5 to 14.0. ToDictionary throws if an item appears twice.
                searchItems.AddAll(items.ToDictionary(q => Tuple.Create(q, true), q => new Tuple<double, double>(q.GetPeaks().Min(w => w.RetentionTime) - 2, q.GetPeaks().Max(w => w.RetentionTime) + 2)));
                searchItems.AddAll(decoyItems.ToDictionary(q => Tuple.Create(q, false), q => new Tuple<double, double>(q.GetPeaks().Min(w => w.RetentionTime) - 2, q.GetPeaks().Max(w => w.RetentionTime) + 2)));
            }
            else if (fileFractionDictionary.Any()) //for fractions we compute only those peaks that have a RT within one fraction
            {
                // fileId must be a key here, and so must every peak's file id below, or the lookup
                // throws.
                var (fractionA, fractionB) = fileFractionDictionary[fileId];

                //now take only those peaks, that have the same fraction state as the current file
                foreach (var f in items)
                {
                    List<double> retentionTimes = new List<double>();
                    // Peaks measured in this file keep their own retention time.
                    retentionTimes.AddRange(f.GetPeaks().Where(q => q.SpectrumFileId.Equals(fileId)).Select(q => q.RetentionTime));
                    // A peak from another file counts only when its first factor option equals
                    // this file's and both second options parse as integers at most 1 apart
                    // (fractions 3 and 4 pass, 3 and 5 or a non-numeric value do not). Its time is
                    // then mapped into this file with CalcOtherRt.
                    retentionTimes.AddRange(f.GetPeaks().Where(q => 
                        !q.SpectrumFileId.Equals(fileId)).Select(peak => new { peak, other = fileFractionDictionary[peak.SpectrumFileId] })
                        .Where(f => fractionA == f.other.Item1 
                                    && int.TryParse(fractionB.ValueString, out var fraction1) && int.TryParse(f.other.Item2.ValueString, out var fraction2)
                                    && !(Math.Abs(fraction1 - fraction2) > 1))
                    .Select(f => _currCore.AlignmentMethod.CalcOtherRt(f.peak.SpectrumFileId, fileId, f.peak.RetentionTime)));

                    // No compatible peak means the item gets no window in this file.
                    if (retentionTimes.Any())
                    {
                        searchItems.Add(Tuple.Create(f, true), new Tuple<double, double>(retentionTimes.Min() - 2, retentionTimes.Max() + 2));
                    }
                    else
                    {
                        // Counts this file as done for an item with no peak in a compatible
                        // fraction; the file whose count completes the item hands it on.
                        if (Interlocked.Increment(ref f.Finished) >= fileToId.Keys.Count)
                        {
                            _finishedItems.Add(f);
                        }
                    }
                }
                

                // Decoys follow the same fraction rules, keyed with false.
                foreach (var f in decoyItems)
                {
                    List<double> retentionTimes = new List<double>();
                    retentionTimes.AddRange(f.GetPeaks().Where(q => q.SpectrumFileId.Equals(fileId)).Select(q => q.RetentionTime));
                    retentionTimes.AddRange(
                        f.GetPeaks().Where(q => 
                        !q.SpectrumFileId.Equals(fileId)).Select(peak => new { peak, other = fileFractionDictionary[peak.SpectrumFileId] })
                            .Where(f => fractionA == f.other.Item1
                                && int.TryParse(fractionB.ValueString, out var fraction1) && int.TryParse(f.other.Item2.ValueString, out var fraction2)
                                && !(Math.Abs(fraction1 - fraction2) > 1))
                    .Select(f => _currCore.AlignmentMethod.CalcOtherRt(f.peak.SpectrumFileId, fileId, f.peak.RetentionTime)));

                    if (retentionTimes.Any())
                    {
                        searchItems.Add(Tuple.Create(f, false), new Tuple<double, double>(retentionTimes.Min() - 2, retentionTimes.Max() + 2));
                    }
                    else
                    {
                        // As for targets, the run whose count completes the decoy queues it as
                        // finished.
                        if (Interlocked.Increment(ref f.Finished) >= fileToId.Keys.Count)
                        {
                            _finishedDecoyItems.Add(f);
                        }
                    }
                }
            }
            else
            {
                // With alignment and no fractions, every peak of every item is used, mapped into
                // this file's time scale.
                foreach (var q1 in items)
                {
                    var retentionTimesList = q1.GetPeaks().Select(q =>
                    {
                        if (!q.SpectrumFileId.Equals(fileId))
                        {
                            return _currCore.AlignmentMethod.CalcOtherRt(q.SpectrumFileId, fileId, q.RetentionTime);
                        }

                        return q.RetentionTime;
                    }).ToList();

                    // Mapped times are widened by 2 on each side, as in the other branches.
                    searchItems.Add(Tuple.Create(q1, true), new Tuple<double, double>(retentionTimesList.Min() - 2, retentionTimesList.Max() + 2));
                }
                foreach (var q1 in decoyItems)
                {
                    var retentionTimesList = q1.GetPeaks().Select(q =>
                    {
                        if (!q.SpectrumFileId.Equals(fileId))
                        {
                            return _currCore.AlignmentMethod.CalcOtherRt(q.SpectrumFileId, fileId, q.RetentionTime);
                        }

                        return q.RetentionTime;
                    }).ToList();


                    searchItems.Add(Tuple.Create(q1, false), new Tuple<double, double>(retentionTimesList.Min() - 2, retentionTimesList.Max() + 2));
                }
            }
            
            // No item has a window in this file (all were counted above), so there is nothing to read.
            if (!searchItems.Any())
            {
                // Nothing was read, so the spectrum count is 0.
                return inFeature;
            }

            //create filter for spectra to read
            spectrumFilter.SetRetentionTimeFilter(EqualityConditionOperator.GreaterOrEqual,
                new[]
                {
                    new Range<double>(searchItems.Values.Min(q => q.Item1), searchItems.Values.Max(q => q.Item2))
                });

            // TargetPeptideSpectrumMatch uses MassTolerance; any other T uses
            // CrosslinkMassTolerance.
            var massAccuracyInPpmForSpectrum =
                typeof(T) == typeof (TargetPeptideSpectrumMatch)
                ? MassTolerance.Value
                : CrosslinkMassTolerance.Value;
            
            // read in all the spectra
            base.ProcessingServices.Get<ICorrectionServiceFactory>().Initialize();
            // The factory is initialized first; its correction service is specific to this
            // workflow and file.
            var correctionService = base.ProcessingServices.Get<ICorrectionServiceFactory>()
                .GetMassCorrectionService(base.WorkflowID, fileId);

            // Deisotoping outputs: s1 feeds C12 matching and s2 feeds C13 matching.
            MassCentroidCollection s1 = null, s2 = null;
            try
            {
                // One range spans the earliest start to the latest end, so spectra between item
                // windows are still read but match no item.
                foreach (var spectrum in rawFileReader.GetFilteredSpectra(spectrumFilter))
                {
                    // When persisting, reading pauses in 10 s steps while both finished queues
                    // together exceed MaxItemsInQueue. This method only adds to them, so the pause
                    // ends only when they are drained elsewhere.
                    while (persistItems && _finishedItems.Count + _finishedDecoyItems.Count > MaxItemsInQueue.Value)
                    {
                        TrySendAndLogVerboseMessage(
                            $"Extraction is waiting, {_finishedItems.Count + _finishedDecoyItems.Count} items in the queue");
                        Thread.Sleep(10000);
                    }
                    // Progress is reported only when the scan id is a multiple of 1000.
                    if (spectrum.Header.SpectrumID % 1000 == 0)
                    {
                        TrySendAndLogTemporaryMessage($"File {Path.GetFileName(file)}: Scan {spectrum.Header.SpectrumID}");
                    }

                    // The first retention time stands for the spectrum in all window checks.
                    var rt = spectrum.Header.RetentionTimes.First();

                    //if fractionated - we may not want to access the file if not in the range
                    var itemsForSpectrum = searchItems
                        .Where(q =>  q.Value.Item1 <= rt && q.Value.Item2 >= rt)
                        .Select(q => q.Key).ToArray();

                    // there was a bug when the CS and the ID search didnt have the same hcd nce values that lead to a missmatch in the calc_features method that wrote m2features
                    // to fix it the following filtering of the ms2scans is in place
                    var compV = spectrum.ScanEvent.CompensationVoltage ?? 0;
                    // Keeps only items whose compensation voltage is within 0.01 of the
                    // spectrum's; a spectrum with no voltage counts as 0.
                    itemsForSpectrum = itemsForSpectrum.Where(q => Math.Abs(q.Item1.CompVoltage - compV) < 0.01).ToArray();

                    foreach (var spec in spectrum.PeakCentroids)
                    {
                        // Positions are corrected in place before any matching, so both the plain
                        // and the deisotoped paths see corrected masses.
                        spec.Position = correctionService.GetCorrectedValue(spec.Position, rt);
                    }

                    foreach (var f in itemsForSpectrum)
                    {
                        var item = f.Item1;
                        // An item whose window matched but that has no feature for this file gets
                        // nothing.
                        if (item.Features.ContainsKey(fileId))
                        {
                            // Deisotoping is used only when it is enabled and items are persisted;
                            // otherwise the raw centroids are matched.
                            if (!UseDeisotoping.Value || !persistItems)
                            {
                                AddFittingCentroids(item.Features[fileId].FeatureC12,
                                    item.Features[fileId].MzC12,
                                    massAccuracyInPpmForSpectrum,
                                    spectrum.PeakCentroids,
                                    item.Charge,
                                    spectrum.Header.RetentionTimes.First(),
                                    useChargeInfo);
                                if (collectC13)
                                {
                                    AddFittingCentroids(item.Features[fileId].FeatureC13,
                                        item.Features[fileId].MzC13,
                                        massAccuracyInPpmForSpectrum,
                                        spectrum.PeakCentroids,
                                        item.Charge,
                                        spectrum.Header.RetentionTimes.First(),
                                        useChargeInfo);
                                }
                            }
                            else
                            {
                                // The spectrum is split into s1 and s2; 6 and DeisotopingTolerance
                                // are passed through as given.
                                Deisotoping.DeisotopeSpectrum(
                                    spectrum.PeakCentroids,
                                    out s1,
                                    out s2,
                                    6,
                                    DeisotopingTolerance.Value);

                                AddFittingCentroids(item.Features[fileId].FeatureC12,
                                    item.Features[fileId].MzC12,
                                    massAccuracyInPpmForSpectrum,
                                    s1,
                                    item.Charge,
                                    spectrum.Header.RetentionTimes.First(),
                                    useChargeInfo);
                                if (collectC13)
                                {
                                    // C13 centroids come from the second deisotoped output,
                                    // matched against MzC13.
                                    AddFittingCentroids(item.Features[fileId].FeatureC13,
                                        item.Features[fileId].MzC13,
                                        massAccuracyInPpmForSpectrum,
                                        s2,
                                        item.Charge,
                                        spectrum.Header.RetentionTimes.First(),
                                        useChargeInfo);
                                }

                            }
                        }
                    }

                    // Incremented after matching, so a spectrum that matched no item still counts.
                    inFeature++;

                    // Created fresh for each spectrum, so the wait below only tracks items retired
                    // by this spectrum.
                    var removeKeys = new List<Tuple<SearchItem, bool>>();
                    // A window ending at or before this spectrum's time can get no more data. For
                    // example, an end of 14.0 is retired by the spectrum at 14.0, after that
                    // spectrum was matched.
                    var removeKeysForReal = searchItems.Where(q => q.Value.Item2 <= spectrum.Header.RetentionTimes.First()).Select(q => q.Key).ToList();
                    // Walks backwards because handed-on entries are removed from the same list.
                    for (int i = removeKeysForReal.Count - 1; i >= 0; i--)
                    {
                        var f = removeKeysForReal[i];
                        // Interlocked because the counter is shared with the runs for other files.
                        var finishedFiles = Interlocked.Increment(ref f.Item1.Finished);
                        searchItems.Remove(f);
                        if (finishedFiles >= fileToId.Keys.Count)
                        {
                            // What stays in the list are items still waiting for other files.
                            removeKeysForReal.Remove(f);
                            if (f.Item2)
                            {
                                // Removes only from the local copy made at the start.
                                items.Remove(f.Item1);
                                _finishedItems.Add(f.Item1);
                            }
                            else
                            {
                                decoyItems.Remove(f.Item1);
                                _finishedDecoyItems.Add(f.Item1);
                            }
                        }
                    }

                    // Adds this spectrum's retired items that are still waiting for other files.
                    removeKeys.AddRange(removeKeysForReal);

                    //limit the queue
                    while (removeKeys.Count > MaxItemsInQueue.Value)
                    {
                        // While more than MaxItemsInQueue retired items wait for other files,
                        // reading stops in 5 s steps until enough of them are completed by other
                        // runs.
                        TrySendAndLogVerboseMessage(
                            $"{removeKeys.Count} items wait for completion, waiting");
                        Thread.Sleep(5000);
                        foreach (var f in removeKeys
                                    .Where(q => q.Item1.Finished >= fileToId.Keys.Count)
                                    .ToList())
                        {
                            // The file whose count completed the item has already handed it on.
                            removeKeys.Remove(f);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A read error ends the reading of this file. The report is sent under msgLock,
                // and failures while logging are ignored, so the code below still counts this file
                // for the remaining items.
                lock (msgLock)
                {
                    try
                    {
                        base.SendAndLogWarningMessage($"Error reading file {Path.GetFileName(file)}");
                        base.SendAndLogVerboseMessage(e.Message);
                        base.SendAndLogVerboseMessage(e.StackTrace);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            //now process the remaining ones
            if (!searchItems.Any())
            {
                // Every window was already retired during reading.
                return inFeature;
            }

            // Items whose window outlasted the spectra read, or that were still open when an error
            // stopped reading, count this file as done here. The keys are copied first because
            // entries are removed inside the loop.
            foreach (var q in searchItems.Select(q => q.Key).ToList())
            {
                var finishedFiles = Interlocked.Increment(ref q.Item1.Finished);
                searchItems.Remove(q);
                if (finishedFiles >= fileToId.Keys.Count)
                {
                    //Search finished
                    if (q.Item2)
                    {
                        _finishedItems.Add(q.Item1);
                    }
                    else
                    {
                        _finishedDecoyItems.Add(q.Item1);
                    }
                }
            }

            // The number of spectra read, including any read before an error.
            return inFeature;
        }
    }
}
