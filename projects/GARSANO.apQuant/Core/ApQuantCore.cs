/*
 * Quantifies features of search items across spectrum files. InitializeAlignment optionally builds
 * a retention-time alignment from selected peaks, and it may switch off Settings.RtCorrection,
 * which later calculations read. CalculateAreasForTraces then works in parallel over items: it
 * turns each feature's raw C12 and C13 data points into peaks, places them around a start time,
 * and records every feature's apex time as seen from the other files. ApQuantSettings carries the
 * shared configuration, and disposing the core clears its lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARSANO.apQuant.Core.Alignment;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils.FileTypes;
using MathNet.Numerics.Statistics;

namespace GARSANO.apQuant.Core
{
    public class ApQuantCore : IDisposable
    {
        private readonly IMessageBroker _messageBroker;
        public readonly ApQuantSettings Settings;
        /// <summary>
        /// Stays null unless InitializeAlignment runs with RtCorrection on, so every later use
        /// checks for null as well as the flag.
        /// </summary>
        public IRtAlignmentMethod AlignmentMethod;
        private IPeakSelectionMethod _selectionMethod;

        public ApQuantCore(IMessageBroker messageBroker, ApQuantSettings aQSettings)
        {
            _messageBroker = messageBroker;
            Settings = aQSettings;
        }

        /// <summary>
        /// Sends the message and stack trace together as one warning, not as an error.
        /// </summary>
        public void WriteException(Exception e)
        {
            _messageBroker.SendAndLogWarningMessage(e.Message + "\n" + e.StackTrace);
        }

        /// <summary>
        /// Must run before CalculateAreasForTraces so that MBR start times and matched apex times
        /// can be mapped between files; with RtCorrection off it leaves both methods unset.
        /// </summary>
        public void InitializeAlignment(Dictionary<int, String> idToFile, List<SearchItem> searchItems)
        {
            if (!Settings.RtCorrection) return;

            // Load the alignment method
            AlignmentMethod = new AlignmentMethodFactory().GetMethod(Settings.AlignmentMethod, _messageBroker);
            _selectionMethod = new SelectionMethodFactory().GetMethod(Settings.SelectionMethod);

            // A method that is not ready turns RtCorrection off in the shared settings, so
            // everything after this, including the area calculation, uses unaligned times.
            if (!AlignmentMethod.IsReady())
            {
                _messageBroker.SendAndLogWarningMessage(AlignmentMethod.GetReason());
                Settings.RtCorrection = false;
            }

            if (!Settings.RtCorrection) return;

            var selectedPeaks = _selectionMethod.SelectSearchItems(searchItems);

            // Largest apex retention time over all peaks of all items; Max throws if searchItems
            // or any item's peak list is empty.
            double maxTime = searchItems.Select(q => q.GetPeaks().Max(w => w.ApexRetentionTime)).Max();

            foreach (var fileId in Settings.SpectrumFileIds)
            {
                // Every spectrum file gets the same upper bound with a margin of 5, e.g. a latest
                // apex of 118.2 gives 123.2.
                AlignmentMethod.SetMaxTime(fileId, maxTime + 5);
            }

            AlignmentMethod.Init(idToFile, selectedPeaks, false);
        }

        public void CalculateAreasForTraces(IEnumerable<SearchItem> items, bool target)
        {
            var counter = 0;

            Parallel.ForEach(items, new ParallelOptions { MaxDegreeOfParallelism = Settings.NumberOfThreads },
                item =>
                {
                    // Per-item map from file id to the MS/MS apex time found in that file, filled
                    // by MS/MS features and read by MBR features of the same item.
                    var apexTimes = new Dictionary<int, double>();

                    // Ordering by a bool puts false first, so all MS/MS features run before any
                    // MBR feature and apexTimes is complete when MBR start times are derived.
                    foreach (var feature in item.Features.Where(q => q.Value.IdSource == "MS/MS" ||
                        (Settings.MatchBetweenRuns && q.Value.IdSource == "MBR"))
                        .OrderBy(q => q.Value.IdSource == "MBR"))
                    {
                        try
                        {
                            var fileId = feature.Key;
                            var featureC = feature.Value.FeatureC12;

                            // Collapses points that share a time into one ChromPoint with summed
                            // intensity and mean mass, e.g. two points at 10.5 with intensities
                            // 100 and 300 and masses 500.1 and 500.3 give (10.5, 400, 500.2). The
                            // float.Epsilon test makes this an exact time match.
                            var tempPeaks = featureC.Times.Distinct().Select(time =>
                                            new
                                            {
                                                time,
                                                dataPoints = featureC.DataPoints.Where(q =>
                                                        Math.Abs(q.Time - time) < float.Epsilon)
                                                    .ToList()
                                            })
                                        .Select(time =>
                                            new
                                            {
                                                time.time,
                                                maxIntensity = time.dataPoints.Sum(q => q.Intensity),
                                                maxMass = time.dataPoints.Average(q => q.Mass)
                                            }).Select(
                                            time => new ChromPoint(time.time, time.maxIntensity, time.maxMass))
                                        .ToList();

                            // Determine global peak time
                            feature.Value.ApexC12 = new Peak3D(tempPeaks.OrderBy(q => q.Time).ToList(), false, Settings.PeakParams);

                            double startTime = 0;
                            // Get matched Times
                            switch (feature.Value.IdSource) // load the time frame for ms/ms and mbr adjusted areas
                            {
                                    case "MS/MS":
                                        // For MS/MS the start is the retention time of the item's
                                        // most intense peak in this file; First throws if the file
                                        // has no peak, and the catch below logs it.
                                        startTime = item.GetPeaks().Where(q=> fileId == q.SpectrumFileId).OrderByDescending(q => q.Intensity).Select(q => q.RetentionTime).Take(1).First();
                                        break;
                                    case "MBR":
                                        // An MBR feature of an item with no usable MS/MS apex
                                        // cannot be placed, so it is abandoned through the catch.
                                        if (apexTimes.Count == 0)
                                            throw new InvalidOperationException("No MS/MS apex time available for this MBR feature.");
                                        // Median of the MS/MS apex times, each first mapped into
                                        // this file's time scale when alignment is active, e.g.
                                        // 20.0, 21.0 and 22.5 give 21.0.
                                        startTime = Settings.RtCorrection && AlignmentMethod != null ?
                                            apexTimes.Select(q => AlignmentMethod.CalcOtherRt(q.Key, fileId, q.Value))
                                                .Median() :
                                            apexTimes.Select(q => q.Value).Median();
                                        break;
                            }
                            // Boundaries are fixed around startTime before the peak parameters are
                            // computed from them.
                            feature.Value.ApexC12.CalculateStartAndEnd( startTime );
                            feature.Value.ApexC12.CalculatePeakParameters(0, 0, false, Settings.FwhmInterpolation, Settings.CustomPeakWidthIntensity);

                            if (feature.Value.IdSource == "MS/MS")
                            {
                                // Only MS/MS apexes are recorded, so MBR features never influence
                                // one another's start times.
                                apexTimes.Add(fileId, feature.Value.ApexC12.ApexRetentionTime);
                            }
                            
                            // The raw C12 points are dropped once the peak exists; nothing after
                            // this can rebuild the chromatogram from them.
                            featureC.DataPoints.Clear();


                            var featureCC13 = feature.Value.FeatureC13;

                            // C13 is optional; when present it reuses the C12 start time so both
                            // isotopes are bounded around the same point.
                            if (featureCC13 == null || !featureCC13.DataPoints.Any()) continue;

                            tempPeaks = featureCC13.Times.Distinct().Select(time =>
                                            new
                                            {
                                                time,
                                                dataPoints = featureCC13.DataPoints.Where(q =>
                                                        Math.Abs(q.Time - time) < float.Epsilon)
                                                    .ToList()
                                            })
                                        .Select(time =>
                                            new
                                            {
                                                time.time,
                                                maxIntensity = time.dataPoints.Sum(q => q.Intensity),
                                                maxMass = time.dataPoints.Average(q => q.Mass)
                                            }).Select(
                                            time => new ChromPoint(time.time, time.maxIntensity, time.maxMass))
                                        .ToList();

                            feature.Value.ApexC13 = new Peak3D(tempPeaks.OrderBy(q => q.Time).ToList(), false, Settings.PeakParams);
                            feature.Value.ApexC13.CalculateStartAndEnd(startTime);
                            // C13 uses a fixed 0.5 where C12 uses CustomPeakWidthIntensity.
                            feature.Value.ApexC13.CalculatePeakParameters(0, 0, false, Settings.FwhmInterpolation, 0.5);

                            // Only the intermediate point lists are cleared; the computed apex and
                            // area parameters stay on the peak.
                            feature.Value.ApexC13.SmoothenedPeaks?.Clear();
                            feature.Value.ApexC13.Peaks2D.Clear();

                            tempPeaks.Clear();
                            featureCC13.DataPoints.Clear();
                        }
                        catch (Exception e)
                        {
                            // A failing feature is only logged, and the loop carries on with the
                            // item's next feature.
                            _messageBroker.SendAndLogWarningMessage("Error calculating area for {0}/{1}", item.SearchName, feature.Key);
                            _messageBroker.SendAndLogVerboseMessage(e.Message + "\n" + e.StackTrace);
                            if (e.InnerException != null)
                                _messageBroker.SendAndLogVerboseMessage(e.InnerException.Message + "\n" + e.InnerException.StackTrace);
                        }
                    }

                    try
                    {
                        // Incremented once per item whatever happened to its features.
                        System.Threading.Interlocked.Increment(ref counter);

                        // Add the calculated rts to the matched features
                        foreach (var f in item.Features)
                            foreach (var g in item.Features)
                            {
                                // For each ordered pair of different files, f receives g's apex
                                // time translated into f's time scale, so with three features each
                                // one gets two entries. A feature without a C12 peak contributes
                                // 0.
                                if (!f.Key.Equals(g.Key))
                                {
                                    // Add the time stamps
                                    var time = g.Value.ApexC12?.ApexRetentionTime ?? 0;
                                    if (Settings.RtCorrection && AlignmentMethod != null)
                                        f.Value.MatchedApexTimes.Add(
                                            AlignmentMethod.CalcOtherRt(g.Key, f.Key, time));
                                    else
                                        f.Value.MatchedApexTimes.Add(time);
                                }
                            }
                    }
                    catch (Exception)
                    {
                    }
                });
        }

        #region IDisposable Support
        
        /// <summary>
        /// Clears the settings lists as well, so the settings object is emptied for any other
        /// holder too.
        /// </summary>
        public void Dispose()
        {
            Settings.Dispose();

            GC.SuppressFinalize(this);
            // Forces a full collection so memory from the cleared data-point lists can be
            // reclaimed right away.
            GC.Collect();
        }

        #endregion
    }

    /// <summary>
    /// Plain configuration shared by reference with ApQuantCore; RtCorrection can be changed by
    /// InitializeAlignment during a run.
    /// </summary>
    public class ApQuantSettings : IDisposable
    {
        // Settings
        public double CustomPeakWidthIntensity { get; set; }

        public List<String> AccessionsToFilter { get; set; } = new List<string>();

        public List<String> SequencesToFilter { get; set; } = new List<string>();

        public bool MatchBetweenRuns { get; set; }

        public bool AccessionFiltering { get; set; }

        /// <summary>
        /// Defaults to 3 unless set.
        /// </summary>
        public int MinimumProfilePoints { get; set; } = 3;

        public bool SequenceFiltering { get; set; }

        public bool RtCorrection { get; set; }

        public SelectionMethod SelectionMethod { get; set; }

        public AlignmentMethod AlignmentMethod { get; set; }

        public bool PlotPeaks { get; set; }

        public String WorkingDirectory { get; set; }

        public String Name { get; set; }

        public bool WriteSqlite { get; set; }

        public bool WriteCsv { get; set; }

        public List<int> SpectrumFileIds { get; set; } = new List<int>();

        public bool UseSmoothenedValues { get; set; }

        public bool UseMedian { get; set; }

        public double HighConf { get; set; }

        public double LowConf { get; set; }

        /// <summary>
        /// On by default and passed to every peak-parameter calculation.
        /// </summary>
        public bool FwhmInterpolation { get; set; } = true;

        public double NoiseLevel { get; set; } = 50000;

        public double MinTimeForPeak { get; set; } = 0.1;

        public PeakParameters PeakParams { get; set; }

        public double ProbabilityThreshold { get; set; } = 75;

        /// <summary>
        /// Caps the parallelism of CalculateAreasForTraces; the default is 2.
        /// </summary>
        public int NumberOfThreads { get; set; } = 2;

        public double ReadingWindow { get; set; } = 10;
        public double MinScore { get; set; } = 150;
        public string ConfidenceLevel { get; set; } = "High";
        public int MinSequenceLenght { get; set; } = 7;
        public int MaxSearchEngineRank { get; set; } = 1;
        public double MassTolerance { get; set; } = 5;
        public string PtmRsColumn { get; set; } = string.Empty;
        
        // IDisposable Support

        public void Dispose()
        {
            // Emptying the lists leaves the object usable, with no filters and no spectrum file
            // ids.
            SequencesToFilter.Clear();
            AccessionsToFilter.Clear();
            SpectrumFileIds.Clear();

            GC.SuppressFinalize(this);
        }
    }
}
