/*
 * Writes quantified peptide features from a batch of search items into the result file's entity
 * tables, as either target or decoy features depending on a flag. Each per-file feature of a
 * search item becomes one entity row holding its peak statistics and a compressed retention-time
 * trace. Its score components go into a score map that is created on first use and kept in the
 * shared configuration. Rows are inserted in one batch and scores are updated afterwards, then the
 * search items are disposed and removed from the caller's collection. Target exports then write
 * the alignment, and with the 3D peak option on, raw and smoothed peak points go to two
 * tab-separated text files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils.FileTypes;
using SpectrumFile = Thermo.Magellan.BL.DomainObjects.SpectrumFile;
using Path = System.IO.Path;

namespace GARSANO.apQuant.Node
{
    public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        /// <summary>
        /// exports the identified features
        /// </summary>
        /// <param name="searchItems">the items which shall be exported</param>
        /// <param name="decoy">true if the search item list contains decoys.</param>
        private void ExportDataToMsf<TMainType, TTargetFeature, TDecoyFeature, TAlignment>(
            ICollection<SearchItem> searchItems, bool decoy = false)
            where TMainType : class
            where TTargetFeature : aQFeatureBase, new()
            where TDecoyFeature : aQDecoyFeatureBase, new()
            where TAlignment : AqAlignmentBase, new()
        {
            // Any exception that escapes the inner handlers reaches the outer catch, which only
            // logs it. The caller gets no signal that the export stopped part way, and nothing is
            // inserted if the failure comes before the batch insert.
            try
            {
                // The label feeds both the progress message and the suffix of the peak text file
                // names.
                string targetDecoy = decoy ? "decoy" : "target";
                SendAndLogTemporaryMessage($"Saving {searchItems.Count} {targetDecoy} items", true);
                var wf = ProcessingServices.CurrentWorkflow.GetWorkflow();
                // Selects the configuration for the running workflow's result file and keeps it in
                // the shared field. A result file with no entry throws, which ends the export in
                // the outer catch.
                _currConfig = _configurations[wf.ResultFileName];
                // Maps each spectrum file ID to the raw-file name shown in the rows. For a .tdf
                // file the name of its containing folder is used, so a path ending in
                // run1.d\analysis.tdf gives run1.d; any other file gives its own file name. The
                // extension check is case-sensitive, and a repeated SpectrumFileID makes
                // ToDictionary throw.
                var fileMapper = _currConfig.SpectrumFiles.ToDictionary(q => q.SpectrumFileID,
                    q => Path.GetExtension(q.FullPhysicalFileName) == ".tdf"
                        ? Path.GetFileName(Path.GetDirectoryName(q.FullPhysicalFileName))
                        : Path.GetFileName(q.FullPhysicalFileName));
                // Both builders collect peak points across all search items and are written to
                // disk once at the end, so they grow with the whole batch.
                var bigPeakList = new StringBuilder();
                var bigPeakListSmooth = new StringBuilder();
                // The headers list seven columns, matching every data row below, where the
                // modifications field follows the sequence.
                if (this.ExportPeak3d.Value)
                {
                    bigPeakList.AppendLine(string.Join("\t","Raw File", "Sequence", "Modifications", "t/d", "RT", "m/z", "Intensity"));
                    bigPeakListSmooth.AppendLine(string.Join("\t","Raw File", "Sequence", "Modifications", "t/d", "RT", "m/z", "Intensity"));
                }

                if (decoy == false)
                {
                    // Records an area for each PSM ID that is seen. When a PSM appears in more
                    // than one feature, the later area replaces the earlier one and the clash is
                    // logged.
                    var sampleDict = new Dictionary<int, double>();
                    // Registration happens only on the first export of this feature type, so
                    // repeated calls add rows to the same table.
                    if (!EntityDataService.ContainsEntity<TTargetFeature>())
                    {
                        EntityDataService.RegisterEntity<TTargetFeature>(ProcessingNodeNumber);
                        EntityDataService.CreateIndex<TTargetFeature>();
                    }

                    var targetList = new List<TTargetFeature>();
                    
                    // The score map is built once per configuration and reused by later calls. It
                    // has one named double slot per configured score component, and the accessor
                    // bundles the property, the map and the collected values.
                    if (_currConfig.ScoreAccessor == null)
                    {
                        var map = PDUtils.MakeMap<double>("apQuant Scores", _currConfig.ScoreComponents
                            .Select(delegate(ScoreComponent component)
                            {
                                return component.Name;
                            }).ToList<string>(), typeof(TTargetFeature).Name + " apQuant Scores",
                            base.EntityDataService.ReportFile, null);

                        var property =
                            PDUtils.CreatePropertyForMap<TTargetFeature>(
                                base.EntityDataService,
                                ProcessingNodeID,
                                map, false, default, null, null, "0.00E+00");
                        var definition =
                            new EntityPropertyValues<TTargetFeature>(base.EntityDataService, property);
                        _currConfig.ScoreAccessor = new PDAccessor<TTargetFeature, double>(property, map, definition);
                    }
                    
                    SendAndLogVerboseMessage("Creating items", true);
                    foreach (var searchItem in searchItems)
                    {
                        // Errors are caught at two levels. A failing feature is logged and skipped
                        // while its siblings continue, and this outer handler catches failures in
                        // enumerating the item's features.
                        try
                        {
                            foreach (var id in searchItem.Features)
                            {
                                try
                                {
                                    var fileID = id.Key;
                                    var feature = id.Value;
                                    var apex = feature.ApexC12;
                                    // Times and intensities must be read here, before the peak
                                    // lists are cleared further down. Moving the clear above this
                                    // point would store empty traces.
                                    var roundedTimes = apex.Peaks2D.Select(q => q.Time).ToList();
                                    var roundedIntensities = apex.Peaks2D.Select(q => q.Intensity).ToList();
                                    var (timesBytes, intBytes) =GARSANO.aqQuant.Utils.Xic.XicCompressor.JointCompressXicToBytesWithBoringDataElimination(
                                            roundedTimes,
                                            roundedIntensities,
                                            0.05f
                                            );
                                    // The same ID keys both the entity row and its score value,
                                    // tying the two together.
                                    var defID = EntityDataService.NextId<TTargetFeature>();
                                    // With match-between-runs off, only features identified by
                                    // MS/MS keep their area. All others are stored with area 0,
                                    // and that zero also flows into the PSM area record below.
                                    if (MatchBetweenRuns.Value == false && feature.IdSource != "MS/MS")
                                    {
                                        feature.ApexC12.Area = 0;
                                        
                                    }

                                    // When the apex has no FWHM, the peak bounds, apex time and
                                    // intensity, point count and cycle times are stored as null.
                                    // NaN apex values and NaN shape statistics also become null
                                    // rather than being written. The m/z bounds are a symmetric
                                    // window of CalculatePpm of the mass tolerance around MzC12.
                                    // Modifications are joined with a comma and space here but
                                    // with a bare comma in the peak text rows.
                                    var item = new TTargetFeature()
                                    {
                                        charge = searchItem.Charge,
                                        WorkflowID = wf.ID,
                                        Id = defID, 
                                        mz = feature.MzC12,
                                        MinMz = feature.MzC12 - feature.MzC12.CalculatePpm(MassTolerance.Value.Tolerance),
                                        MaxMz = feature.MzC12 + feature.MzC12.CalculatePpm(MassTolerance.Value.Tolerance),

                                        Sequence = searchItem.Sequence,
                                        PeptideIds = string.Join(";", searchItem.GetPeaks().Select(q => q.PeptideId)),
                                        SearchName = searchItem.SearchName,
                                        Modification = string.Join(", ", searchItem.Modifications),
                                        RawFile = fileMapper[fileID],
                                        PeakStart = apex.Fwhm == null ? null : feature.ApexC12.PeakStart,
                                        PeakEnd = apex.Fwhm == null ? null : feature.ApexC12.PeakEnd,
                                        PeakApex = (apex.Fwhm != null) && (double.IsNaN(feature.ApexC12.ApexRetentionTime) == false) ? feature.ApexC12.ApexRetentionTime : null,
                                        ApexIntensity = apex.Fwhm != null && !double.IsNaN(feature.ApexC12.ApexIntensity) ? feature.ApexC12.ApexIntensity : null,
                                        Area = feature.ApexC12.Area,
                                        NumberOfDataPoints = apex.Fwhm != null ? feature.ApexC12.NumberOfDataPoints : null,
                                        AverageCycleTime = apex.Fwhm != null ? apex.AverageCycleTime : null,
                                        MaxCycleTime = apex.Fwhm != null ? apex.MaxCycleTime : null,
                                        SpectrumFileID = fileID,
                                        IdentifiedBy = feature.IdSource,
                                        Reason = feature.ApexC12.Reason,
                                        TheoreticalMass = feature.TheoreticalMass,
                                        Intensities_Compressed_v2024_09 = intBytes,
                                        Times_Compressed_v2024_09 = timesBytes,
                                        Score = feature.Score,
                                        FWHM = apex.Fwhm,
                                        CustomPeakWidth = apex.CustomPeakWidth,
                                        RMSD = double.IsNaN(apex.Rmsd) ? null : apex.Rmsd,
                                        Skewness = double.IsNaN(apex.Skewness) ? null : apex.Skewness,
                                        Kurtosis = double.IsNaN(apex.Kurtosis) ? null : apex.Kurtosis,
                                        CompVoltage = searchItem.CompVoltage
                                    };
                                    // Each 2D peak point becomes one row tagged t, written
                                    // separately for raw and smoothed points, so the two files can
                                    // hold different row counts for the same feature.
                                    if (this.ExportPeak3d.Value)
                                    {
                                        foreach (var point in feature.ApexC12.Peaks2D)
                                        {
                                            bigPeakList.AppendLine(string.Join("\t",fileMapper[fileID], searchItem.Sequence, string.Join(",",searchItem.Modifications),"t", point.Time, point.Mass, point.Intensity));
                                        }
                                        foreach (var point in feature.ApexC12.SmoothenedPeaks)
                                        {
                                            bigPeakListSmooth.AppendLine(string.Join("\t",fileMapper[fileID], searchItem.Sequence, string.Join(",",searchItem.Modifications), "t", point.Time, point.Mass, point.Intensity));
                                        }
                                    }
                                    
                                    // Clear memory as this is no longer used.
                                    feature.ApexC12.Peaks2D?.Clear();
                                    feature.ApexC12.SmoothenedPeaks?.Clear();
                                    // A feature whose smoothed list is null is dropped here: no
                                    // row, no scores and no PSM areas are recorded for it.
                                    if (feature.ApexC12.SmoothenedPeaks == null)
                                        continue;
                                    targetList.Add(item);
                                    // A failure while filling scores is logged, and the row still
                                    // goes into the batch, just without a score value.
                                    try
                                    {
                                        // For the i-th configured component, the score slot is
                                        // filled at index i + 1, using the value looked up by that
                                        // component in the feature's own score table.
                                        var apexValue = _currConfig.ScoreAccessor.Map.CreateValue(defID);
                                        for (var i = 0; i < _currConfig.ScoreComponents.Count; i++)
                                        {
                                            _currConfig.ScoreAccessor.Map.SetValue(apexValue, i + 1,
                                                feature.ScoreComponents[_currConfig.ScoreComponents[i]]);
                                        }
                                        _currConfig.ScoreAccessor.Values.Add(item, apexValue);
                                    }
                                    catch (Exception e)
                                    {
                                        SendAndLogVerboseMessage(e.Message +
                                                                 " happened while adding score components", true);
                                    }

                                    foreach (var psmId in feature.PsmIds)
                                    {
                                        if (sampleDict.ContainsKey(psmId) == true)
                                        {
                                            SendAndLogVerboseMessage($"PSM {psmId} already has an area: {sampleDict[psmId]}. New area is {feature.ApexC12.Area}",true);

                                            sampleDict[psmId] = feature.ApexC12.Area;
                                        }

                                        else
                                        {
                                            sampleDict.Add(psmId, feature.ApexC12.Area);
                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    // The message names the search item and the spectrum file ID
                                    // of the failed feature; the remaining features of the same
                                    // item continue.
                                    SendAndLogWarningMessage(
                                        "Error writing Feature " + searchItem.SearchName + ", " + id.Key, true);
                                    SendAndLogMessage(e.Message + "\n" + e.StackTrace, true);
                                    if (e.InnerException != null)
                                    {
                                        SendAndLogMessage(e.InnerException.Message + "\n" + e.InnerException.StackTrace,true);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            SendAndLogWarningMessage("Error writing SearchItem " + searchItem.SearchName, true);
                            SendAndLogMessage(e.Message + "\n" + e.StackTrace, true);
                            if (e.InnerException != null)
                            {
                                SendAndLogMessage(e.InnerException.Message + "\n" + e.InnerException.StackTrace,true);
                            }
                        }
                        
                    }

                    SendAndLogTemporaryMessage("Writing forward features", true);
                    // Rows are inserted in one batch before the score values that refer to them
                    // are updated.
                    EntityDataService.InsertItems(targetList);
                    EntityDataService.UpdateItems(_currConfig.ScoreAccessor.Values);
                    // Items are disposed and the caller's collection is emptied, so the collection
                    // cannot be reused after this call.
                    foreach (var item in searchItems)
                    {
                        item.Dispose();
                    }
                    searchItems.Clear();
                    targetList.Clear();
                    sampleDict.Clear();
                    // Alignment is written only after a target export, never after a decoy export.
                    WriteAlignment<TAlignment>();
                }
                else
                {
                    // Decoy rows go to their own entity type and score accessor, kept apart from
                    // the target ones.
                    if (!EntityDataService.ContainsEntity<TDecoyFeature>())
                    {
                        EntityDataService.RegisterEntity<TDecoyFeature>(ProcessingNodeNumber);
                        EntityDataService.CreateIndex<TDecoyFeature>();
                    }

                    if (_currConfig.DecoyScoreAccessor == null)
                    {
                        var map = PDUtils.MakeMap<double>("apQuant Scores", _currConfig.ScoreComponents
                                .Select(delegate(ScoreComponent component)
                                {
                                    return component.Name;
                                }).ToList<string>(), typeof(TDecoyFeature).Name + " apQuant Scores",
                            base.EntityDataService.ReportFile, null);

                        var property =
                            PDUtils.CreatePropertyForMap<TDecoyFeature>(
                                base.EntityDataService,
                                ProcessingNodeID,
                                map, false, default, null, null, "0.00E+00");
                        var definition =
                            new EntityPropertyValues<TDecoyFeature>(base.EntityDataService, property);
                        _currConfig.DecoyScoreAccessor = new PDAccessor<TDecoyFeature, double>(property, map, definition);
                    }
                    
                    var decoyList = new List<TDecoyFeature>();
                    foreach (var searchItem in searchItems)
                    {
                        try
                        {
                            // Unlike the target branch, there is no per-feature handler here. An
                            // exception ends the rest of this search item's features, and a row
                            // already added to the list stays in the batch.
                            foreach (var id in searchItem.Features)
                            {
                                var fileID = id.Key;
                                var feature = id.Value;
                                var apex = feature.ApexC12;
                                
                                var defID = EntityDataService.NextId<TDecoyFeature>();
                                var roundedTimes = apex.Peaks2D.Select(q => q.Time).ToList();
                                var roundedIntensities = apex.Peaks2D.Select(q => q.Intensity).ToList();
                                var (timesBytes, intBytes) =GARSANO.aqQuant.Utils.Xic.XicCompressor.JointCompressXicToBytesWithBoringDataElimination(
                                        roundedTimes,
                                        roundedIntensities,
                                        0.05f
                                    );
                                
                                // Decoy rows keep their peak values whether or not a FWHM exists
                                // and store a NaN apex time as 0. They carry no m/z window and no
                                // shape statistics.
                                var item = new TDecoyFeature()
                                {
                                    charge = searchItem.Charge,
                                    Id = defID,
                                    WorkflowID = wf.ID,
                                    mz = feature.MzC12,
                                    Sequence = searchItem.Sequence,
                                    PeptideIds = string.Join(";", searchItem.GetPeaks().Select(q => q.PeptideId)),
                                    SearchName = searchItem.SearchName,
                                    Modification = string.Join(", ", searchItem.Modifications),
                                    RawFile = fileMapper[fileID],
                                    PeakStart = feature.ApexC12.PeakStart,
                                    PeakEnd = feature.ApexC12.PeakEnd,
                                    PeakApex = double.IsNaN(feature.ApexC12.ApexRetentionTime)? 0: feature.ApexC12.ApexRetentionTime,
                                    Area = feature.ApexC12.Area,
                                    NumberOfDataPoints = feature.ApexC12.NumberOfDataPoints,
                                    AverageCycleTime = feature.ApexC12.AverageCycleTime,
                                    MaxCycleTime = feature.ApexC12.MaxCycleTime,
                                    SpectrumFileID = fileID,
                                    IdentifiedBy = feature.IdSource,
                                    Reason = feature.ApexC12.Reason,
                                    TheoreticalMass = feature.TheoreticalMass,
                                    Intensities_Compressed_v2024_09 = intBytes,
                                    Times_Compressed_v2024_09 = timesBytes,
                                    Score = feature.Score,
                                    CompVoltage = searchItem.CompVoltage
                                };
                                decoyList.Add(item);
                                // One score value holding all components is added per item.
                                var apexValue = _currConfig.DecoyScoreAccessor.Map.CreateValue(defID);
                                // Unlike the target branch, a failure while filling scores here
                                // skips the remaining features of the whole search item, while the
                                // current row stays in the list.
                                for (var i = 0; i < _currConfig.ScoreComponents.Count; i++)
                                {
                                    _currConfig.DecoyScoreAccessor.Map.SetValue(apexValue, i + 1,
                                        feature.ScoreComponents[_currConfig.ScoreComponents[i]]);
                                }

                                _currConfig.DecoyScoreAccessor.Values.Add(item, apexValue);

                                // Decoy points are tagged d so that target and decoy files share
                                // one layout. The peak lists are not cleared in this branch.
                                if (this.ExportPeak3d.Value)
                                {
                                    foreach (var point in feature.ApexC12.Peaks2D)
                                    {
                                        bigPeakList.AppendLine(string.Join("\t",fileMapper[fileID], searchItem.Sequence, string.Join(",",searchItem.Modifications),"d", point.Time, point.Mass, point.Intensity));
                                    }
                                    foreach (var point in feature.ApexC12.SmoothenedPeaks)
                                    {
                                        bigPeakListSmooth.AppendLine(string.Join("\t",fileMapper[fileID], searchItem.Sequence, string.Join(",",searchItem.Modifications),"d", point.Time, point.Mass, point.Intensity));
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            SendAndLogWarningMessage("Error writing decoy Feature " + searchItem.SearchName, true);
                            SendAndLogMessage(e.Message + "\n" + e.StackTrace, true);
                            if (e.InnerException != null)
                            {
                                SendAndLogMessage(e.InnerException.Message + "\n" + e.InnerException.StackTrace,true);
                            }
                        }
                    }

                    SendAndLogTemporaryMessage("Writing decoy features", true);
                    EntityDataService.InsertItems(decoyList);
                    foreach (var item in searchItems)
                    {
                        item.Dispose();
                    }
                    searchItems.Clear();
                    decoyList.Clear();
                    // Decoy scores are updated after the search items are disposed; the score
                    // values were added with the entity rows as keys, not the search items.
                    EntityDataService.UpdateItems(_currConfig.DecoyScoreAccessor.Values);
                }
                // Each file name joins the report file name, peak3d or peak3dsmooth, the last
                // dot-separated part of TMainType's name, and the target/decoy label. For example,
                // a TMainType ending in .Peptide gives names like
                // MyResult_peak3dPeptide_target.txt. A later call with the same type and label
                // overwrites the file, and only the header is written when no points were
                // collected.
                if (this.ExportPeak3d.Value)
                {
                    File.WriteAllText(Path.Combine(this.OutputDirectory,EntityDataService.ReportFile.FileName + $"_peak3d{(typeof(TMainType).ToString().Split('.').Last())}_{targetDecoy}.txt"), bigPeakList.ToString());
                    File.WriteAllText(Path.Combine(this.OutputDirectory,EntityDataService.ReportFile.FileName + $"_peak3dsmooth{(typeof(TMainType).ToString().Split('.').Last())}_{targetDecoy}.txt"), bigPeakListSmooth.ToString());
                }
                // A full collection is forced after the large lists and search items have been
                // released.
                GC.Collect();

                SendAndLogTemporaryMessage("Finished exporting", true);
            }
            catch (Exception e)
            {
                // The warning carries no exception text; the details go to the verbose log only.
                SendAndLogWarningMessage("Error on writing elements", true);
                SendAndLogVerboseMessage(e.Message + "\n" + e.StackTrace, true);
                if (e.InnerException != null)
                {
                    SendAndLogVerboseMessage(e.InnerException.Message + "\n" + e.InnerException.StackTrace, true);
                }
            }
        }
    }
}
