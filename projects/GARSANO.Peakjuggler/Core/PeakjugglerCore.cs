/*
 * Quantifies the chromatographic features of search items, and can first align retention times
 * between spectrum files. InitializeAlignment builds the alignment and selection methods from the
 * shared settings and trains the alignment. It may switch RtCorrection off, and
 * CalculateAreasForTraces reads that flag to choose between aligned and raw times. For each item,
 * MS/MS features get peak borders from the item's most intense peak in that file, and their light
 * apex times then set the borders of MBR features. Last, each feature collects the light apex
 * times of its sibling features.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARSANO.Peakjuggler.Core.Alignment;
using GARSANO.Peakjuggler.Core.Interfaces;
using GARSANO.Peakjuggler.Utils.FileTypes;
using MathNet.Numerics.Statistics;

namespace GARSANO.Peakjuggler.Core
{
    public class PeakjugglerCore : IDisposable
    {
        /// <summary>
        /// Shared with the caller: InitializeAlignment may write RtCorrection back to it, and
        /// Dispose clears its lists.
        /// </summary>
        public readonly PeakjugglerSettings _settings;
        /// <summary>
        /// Null until InitializeAlignment runs with RtCorrection on; CalculateAreasForTraces checks
        /// for null and then falls back to raw, unaligned times.
        /// </summary>
        public IRtAlignmentMethod AlignmentMethod;
        private readonly IMessageBroker _messageBroker;
        private IPeakSelectionMethod _selectionMethod;
        private string _outputFolder;

        public PeakjugglerCore(IMessageBroker messagebroker, PeakjugglerSettings pjSettings)
        {
            _messageBroker = messagebroker;
            _settings = pjSettings;
        }

        /// <summary>
        /// Same as Dispose, so the shared settings also lose their filter and spectrum file lists.
        /// </summary>
        public void Cleanup()
        {
            Dispose();
        }


        public void WriteException(Exception e)
        {
            _messageBroker.SendWarningMessage(e.Message + "\n" + e.StackTrace);
        }

        /// <summary>
        /// Must run before CalculateAreasForTraces for aligned times to be used there; does nothing
        /// when RtCorrection is off.
        /// </summary>
        public void InitializeAlignment(List<SearchItem> searchItems)
        {
            if (_settings.RtCorrection)
            {
                var factory = new AlignmentMethodFactory();
                AlignmentMethod = factory.GetMethod(_settings.AlignmentMethod, _messageBroker);
                var searchFactory = new SelectionMethodFactory();

                _selectionMethod = searchFactory.GetMethod(_settings.SelectionMethod);
                // An alignment method that is not ready switches RT correction off for the whole
                // run instead of failing, so every later step uses raw times.
                if (!AlignmentMethod.IsReady())
                {
                    _messageBroker.SendWarningMessage(AlignmentMethod.GetReason());
                    _settings.RtCorrection = false;
                }

                if (_settings.RtCorrection)
                {
                    var itemSelectionsDict = _selectionMethod.SelectSearchItems(searchItems);
                    // Largest apex retention time over every peak of every item; padded by 5 below
                    // and set for each spectrum file under its bare file name, e.g. 87.3 becomes
                    // 92.3.
                    var maxRt = searchItems.Select(q => q.GetPeaks().Max(w => w.ApexRetentionTime)).Max();
                    foreach (var t in _settings.SpectrumFiles)
                    {
                        AlignmentMethod.SetMaxTime(Path.GetFileName(t), maxRt + 5);
                    }
                    AlignmentMethod.Init(itemSelectionsDict, false);
                }
            }
        }

        /// <summary>
        /// Items run on parallel threads, and each iteration writes only to its own item's features
        /// and its local dictionary, while settings, AlignmentMethod and the message broker are
        /// shared. The MS/MS pass must come before the MBR pass, because MBR borders are built from
        /// the apex times it collects.
        /// </summary>
        public void CalculateAreasForTraces(IEnumerable<SearchItem> items)
        {
            var counter = 0;
            var sw = Stopwatch.StartNew();
            Parallel.ForEach(items, item =>
                {
                    // Maps the bare file name to the light apex time of each MS/MS feature of this
                    // item; the MBR pass reads these as reference times.
                    var alignedTimes = new Dictionary<string, double>();
                    foreach (var feature in item.Features.Where(q => q.Value.IdSource == "MS/MS"))
                    {
                        try
                        {
                            var file = Path.GetFileName(feature.Key);
                            var c12 = feature.Value.FeatureC12;
                            var cp = new List<ChromPoint>();
                            // Points that share a time are merged into one, with intensities
                            // summed and masses averaged; e.g. two points at 12.4 with intensities
                            // 100 and 300 and masses 500.1 and 500.3 become one point of 400 at
                            // 500.2.
                            foreach (var time in c12.Times.Distinct())
                            {
                                var dupecheck = c12.DataPoints.Where(q => q.Time == time).ToList();
                                cp.Add(new ChromPoint(time, dupecheck.Sum(q => q.Intensity), dupecheck.Average(q => q.Mass)));
                            }
                            // Points are sorted by time before the peak is built, because Distinct
                            // keeps the order in which times first appear.
                            feature.Value.ApexC12 = new Peak3D(cp.OrderBy(q => q.Time).ToList(), false, _settings.PeakParams);
                            // Border anchor: the retention time of this item's most intense peak
                            // whose SpectrumFile occurs in this file name. With no such peak,
                            // First throws and the catch reports the feature.
                            var ret = item.GetPeaks().Where(q => file.Contains(q.SpectrumFile)).OrderByDescending(q => q.Intensity).Select(q => q.RetentionTime).Take(1).First();
                            feature.Value.ApexC12.CalculateStartAndEnd(ret);
                            feature.Value.ApexC12.CalculatePeakParameters(0, 0, false);
                            // Recorded before the heavy trace is processed, so a heavy-trace
                            // failure still leaves this light time for the MBR pass. A second
                            // feature with the same bare file name makes Add throw.
                            alignedTimes.Add(file, feature.Value.ApexC12.ApexRetentionTime);
                            // The raw light points are not read again after this and are released
                            // here.
                            c12.DataPoints.Clear();

                            // C13 (heavy) data
                            var c13 = feature.Value.FeatureC13;
                            // Light results are kept when there is no heavy trace; continue only
                            // moves on to the next feature.
                            if (c13 == null || !c13.DataPoints.Any()) continue;
                            cp = new List<ChromPoint>();
                            foreach (var time in c13.Times.Distinct())
                            {
                                var dupecheck = c13.DataPoints.Where(q => q.Time == time).ToList();
                                cp.Add(new ChromPoint(time, dupecheck.Sum(q => q.Intensity), dupecheck.Average(q => q.Mass)));
                            }
                            feature.Value.ApexC13 = new Peak3D(cp.OrderBy(q => q.Time).ToList(), false, _settings.PeakParams);
                            feature.Value.ApexC13.CalculateStartAndEnd(ret);         // same peak borders as light traces
                            feature.Value.ApexC13.CalculatePeakParameters(0, 0, false);
                            // Only the heavy peak drops its smoothed and 2D peak lists after its
                            // parameters are computed; the light peak keeps them.
                            feature.Value.ApexC13.SmoothenedPeaks.Clear();
                            feature.Value.ApexC13.Peaks2D.Clear();
                            cp.Clear();
                            c13.DataPoints.Clear();
                        }
                        catch (Exception e)
                        {
                            // A failure affects only this feature; the loop goes on with the next
                            // feature.
                            _messageBroker.SendWarningMessage(string.Format("Error calculating area for {0}/{1}", item.SearchName, Path.GetFileName(feature.Key)));
                            _messageBroker.SendDebugMessage(string.Format("{0}\n{1}", e.Message, e.StackTrace));
                            if(e.InnerException != null)
                                _messageBroker.SendDebugMessage(string.Format("{0}\n{1}", e.InnerException.Message, e.InnerException.StackTrace));
                        }
                    }
                    // validation step
                    foreach (var feature in item.Features.Where(q => q.Value.IdSource == "MBR"))
                    {
                        try
                        {
                            var file = Path.GetFileName(feature.Key);
                            var c12 = feature.Value.FeatureC12;
                            var cp = new List<ChromPoint>();
                            foreach (var time in c12.Times.Distinct())
                            {
                                var dupecheck = c12.DataPoints.Where(q => q.Time == time).ToList();
                                cp.Add(new ChromPoint(time, dupecheck.Sum(q => q.Intensity), dupecheck.Average(q => q.Mass)));
                            }
                            feature.Value.ApexC12 = new Peak3D(cp.OrderBy(q => q.Time).ToList(), false, _settings.PeakParams);
                            double med;
                            if (_settings.RtCorrection && AlignmentMethod != null)
                            {
                                // Reference time for the MBR border is the median of the MS/MS
                                // apex times, each mapped from its own file into this file's time
                                // scale, e.g. mapped times 20.1, 20.5 and 21.0 give 20.5.
                                med = alignedTimes.Select(q => AlignmentMethod.CalcOtherRt(q.Key, file, q.Value)).Median();
                            }
                            else
                            {
                                // Without alignment, apex times from other files are used as they
                                // are.
                                med = alignedTimes.Select(q => q.Value).Median();
                            }
                            feature.Value.ApexC12.CalculateStartAndEnd(med);
                            feature.Value.ApexC12.CalculatePeakParameters(0, 0, false);
                            c12.DataPoints.Clear();

                            // C13 (heavy) data
                            var c13 = feature.Value.FeatureC13;
                            if (c13 == null || !c13.DataPoints.Any()) continue;
                            cp = new List<ChromPoint>();
                            foreach (var time in c13.Times.Distinct())
                            {
                                var dupecheck = c13.DataPoints.Where(q => q.Time == time).ToList();
                                cp.Add(new ChromPoint(time, dupecheck.Sum(q => q.Intensity), dupecheck.Average(q => q.Mass)));
                            }
                            feature.Value.ApexC13 = new Peak3D(cp.OrderBy(q => q.Time).ToList(), false, _settings.PeakParams);
                            feature.Value.ApexC13.CalculateStartAndEnd(med);         // same peak borders as light traces
                            feature.Value.ApexC13.CalculatePeakParameters(0, 0, false);
                            feature.Value.ApexC13.SmoothenedPeaks.Clear();
                            feature.Value.ApexC13.Peaks2D.Clear();
                            cp.Clear();
                            c13.DataPoints.Clear();
                        }
                        catch (Exception e)
                        {
                            _messageBroker.SendWarningMessage(string.Format("Error calculating area for {0}/{1}", item.SearchName, Path.GetFileName(feature.Key)));
                            _messageBroker.SendDebugMessage(string.Format("{0}\n{1}", e.Message, e.StackTrace));
                            if(e.InnerException != null)
                                _messageBroker.SendDebugMessage(string.Format("{0}\n{1}", e.InnerException.Message, e.InnerException.StackTrace));
                        }
                    }
                    Interlocked.Increment(ref counter);

                    // Calculate matched retention times
                    foreach (var feat in item.Features)
                    {
                        foreach (var otherFeat in item.Features)
                        {
                            // A feature never matches itself; MatchedApexTimes gets one entry for
                            // each other feature that has a light apex.
                            if(feat.Key.Equals(otherFeat.Key) || otherFeat.Value.ApexC12 == null) continue;
                            // Features whose light apex was never computed, for example one whose
                            // IdSource is neither MS/MS nor MBR, are skipped here.
                            var otherTime = otherFeat.Value.ApexC12.ApexRetentionTime;
                            if (_settings.RtCorrection && AlignmentMethod != null)
                            {
                                // The other feature's apex time is mapped from its file into this
                                // feature's file.
                                feat.Value.MatchedApexTimes.Add(AlignmentMethod.CalcOtherRt(otherFeat.Key, feat.Key, otherTime));
                            }
                            else
                            {
                                feat.Value.MatchedApexTimes.Add(otherTime);
                            }
                        }
                    }
                }
           );
        }

        /// <summary>
        /// Clears the shared settings' lists and forces a full garbage collection.
        /// </summary>
        public void Dispose()
        {
            _settings.Dispose();
            GC.SuppressFinalize(this);
            GC.Collect();
        }
    }
}
