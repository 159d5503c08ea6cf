/*
 * Measures one chromatographic trace of ChromPoint samples (time, intensity, mass): it finds where
 * the peak sits and reports its area, width, fit error, weighted retention times and mean mass.
 * The constructor stores the trace and a PeakParameters and may run CalculatePeakParameters
 * straight away. CalculateStartAndEnd(float, float) smooths the trace and grows an index window
 * outward from given times. DetectPeaks repeats that over the whole time range, merges the windows
 * it finds and keeps the one at or near a reference time. The chosen window is passed through the
 * shared Times tuple, so detection must run before CalculatePeakParameters is called with start
 * and end left at 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics;
using GARSANO.Peakjuggler.Utils.Normalizing;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    [Serializable]
    public class Peak3D
    {
        /// <summary>
        /// Raw trace. Indices in Times are applied both to this list and to time-sorted copies, so
        /// they line up only when this list is already in time order.
        /// </summary>
        public List<ChromPoint> Peaks2D { get; set; }
        /// <summary>
        /// Filled by Smoothen. With Savitzky-Golay smoothing it drops width points at each end, so
        /// its index i matches Peaks2D index i + width. With Loess it matches Peaks2D one to one.
        /// </summary>
        public List<ChromPoint> SmoothenedPeaks { get; set; }

        public double Fwhm { get; set; }
        public double Area { get; set; }
        public double ApexIntensity { get; set; }
        private double RetentionTime { get; set; }
        public double ApexRetentionTime { get; set; }
        private double MomentumRetentionTime { get; set; }
        private double DeltaMomentumRetentionTime { get; set; }
        public double DeltaApexRetentionTime { get; set; }

        public double PeakStart { get; set; }
        public double PeakEnd { get; set; }
        public double PeakMassOverCharge { get; set; }
        /// <summary>
        /// Counts every point of the trace, not just those inside the window.
        /// </summary>
        public double NumberOfPeaks { get; set; }

        /// <summary>
        /// Supplies the thresholds for smoothing and detection; the calculation methods read it
        /// without a null check.
        /// </summary>
        private PeakParameters peakParameters;
     
        //0 : OK
        //2 : Intensity 0
        //3 : Empty Peak
        //4 : Less than 3 Points
        public int Reason { get; set; }

        /// <summary>
        /// Root-mean-square residual of a quadratic fit of log intensity against time, over the
        /// points above half the window maximum.
        /// </summary>
        public double Rmsd { get; set; }

        /// <summary>
        /// Inclusive (start, end) indices into the time-sorted points. The detection methods write
        /// it and CalculatePeakParameters reads it; null means DetectPeaks found no acceptable
        /// peak.
        /// </summary>
        public Tuple<int, int> Times = new Tuple<int, int>(0, 0);

        /// <summary>
        /// Nothing in this file resets it, so over repeated calls it keeps the largest intensity
        /// seen in any window. Starting at 0, it stays 0 (with time 0) when no window point is
        /// positive.
        /// </summary>
        public double HighestIntensity { get; set; }
        public double HighestIntensityTime { get; set; }

        /// <summary>
        /// Every merged window from the last DetectPeaks run; it is only written here.
        /// </summary>
        private List<Tuple<int, int>> _possiblePeaks = new List<Tuple<int, int>>();

        /// <summary>
        /// If calcPeakParams is set, the calculation runs with start and end at 0 and Times still
        /// (0,0). The window is then empty, so the result ends with Reason 2 and Area 0.
        /// </summary>
        public Peak3D(List<ChromPoint> peaks2D, bool calcPeakParams, PeakParameters peakParams)
        {
            Peaks2D = peaks2D;
            peakParameters = peakParams;

            if (calcPeakParams)
                CalculatePeakParameters();
        }

        /// <summary>
        /// Returns false only for an empty trace. Reasons 2 and 4 still return true, so callers
        /// must check Reason. useSmoothened requires SmoothenedPeaks to have been filled by
        /// CalculateStartAndEnd.
        /// </summary>
        public bool CalculatePeakParameters(double start = 0.0, double end = 0.0, bool useSmoothened = false)
        {
            // An empty trace gets zero area and NegativeInfinity apex and m/z as "no peak"
            // markers, and nothing else is touched.
            if (!Peaks2D.Any())
            {
                Area = 0.0f;
                ApexRetentionTime = double.NegativeInfinity;
                PeakMassOverCharge = double.NegativeInfinity;

                Reason = 3;

                return false;
            }

            ApexIntensity = 0.0f;

            List<ChromPoint> allPeaks;
            if (useSmoothened)
            {
                allPeaks = SmoothenedPeaks.OrderBy(q => q.Time).ToList();
            }
            else
            {
                allPeaks = Peaks2D.OrderBy(q => q.Time).ToList();
            }

            // Derives the window from start and end when both are nonzero, or when Times is null.
            // Otherwise it reuses the Times left by detection.
            if (!(start == 0 || end == 0) || Times == null)
            {
                // A missed BinarySearch gives the complement of the insertion index, so ~ yields
                // the first point later than start; past the end it is clamped to the last point.
                // Example: times 1.0, 1.5, 2.0 and start 1.2 give ~1, so index 1; start 3.0 gives
                // 3, clamped to 2.
                var startTime =
                    allPeaks.Select(q => q.Time).ToList().BinarySearch((float)start);
                
                if (startTime < 0) startTime = ~startTime;

                if (startTime == allPeaks.Count) startTime--;

                // The end index is located the same way, as the first point at or after end.
                var endTime = allPeaks.Select(q => q.Time).ToList().BinarySearch((float)end);

                if (endTime < 0) endTime = ~endTime;
                if (endTime == allPeaks.Count) endTime--;

                Times = new Tuple<int, int>(startTime, endTime);
            }

            var masses = new List<double>();

            Area = 0.0f;

            // Sums trapezoids between each point and the next, so the end point only serves as a
            // right edge. Mass and highest intensity come from the start point through the one
            // before the end. Example: times 1 and 2 with intensities 10 and 30 add
            // (2-1)*(10+30)/2 = 20.
            for (int i = Times.Item1; i <= Times.Item2 - 1; i++)
            {
                if (allPeaks[i].Intensity > HighestIntensity)
                {
                    HighestIntensity = allPeaks[i].Intensity;
                    HighestIntensityTime = allPeaks[i].Time;
                }

                masses.Add(allPeaks[i].Mass);

                // add the area to the height * midpoint point
                Area += (allPeaks[i + 1].Time - allPeaks[i].Time) * ((allPeaks[i].Intensity + allPeaks[i + 1].Intensity) / 2.0);
            }

            // Scales the trapezoid sum by 60, so the example's 20 becomes 1200.
            Area *= 60;

            RetentionTime *= 60;

            // Takes Item2 - Item1 points, which leaves out the end point. GetRange throws if Item2
            // is smaller than Item1.
            var allConsideredPeaks = allPeaks.GetRange(Times.Item1,
                Times.Item2 - Times.Item1);

            // Fewer than three positive points sets Reason 4 and zeroes the area. The sum check
            // below may still change Reason to 2, or the else branch may overwrite the -1 and
            // NegativeInfinity values, but Area stays 0.
            if (allConsideredPeaks.Count(q => q.Intensity > 0) < 3)
            {
                DeltaMomentumRetentionTime = -1;
                MomentumRetentionTime = -1;

                Reason = 4;

                Fwhm = Double.NegativeInfinity;
                Rmsd = Double.NegativeInfinity;

                Area = 0;
            }

            if (allConsideredPeaks.Sum(q => q.Intensity) <= 0)
            {
                DeltaMomentumRetentionTime = -1f;
                MomentumRetentionTime = -1f;

                Reason = 2;

                Fwhm = Double.NegativeInfinity;
                Rmsd = Double.NegativeInfinity;
            }
            else
            {
                // Both logs are only taken for positive values, so the filter keeps exactly the
                // points above half the maximum. Example: with a maximum of 100, only intensities
                // over 50 remain.
                double maxInt = allConsideredPeaks.Max(q => q.Intensity);
                if (maxInt > 0)
                {
                    var considered = allConsideredPeaks.Where(
                        q => q.Intensity > 0 && (Math.Log(q.Intensity) > Math.Log(maxInt / 2.0)))
                        .ToList();

                    // The fit needs more than five half-maximum points. A Gaussian-shaped peak is
                    // a parabola in log space, so the quadratic's residuals measure how far the
                    // shape departs from it.
                    if (considered.Count > 5)
                    {
                        double[] lambda;
                        lambda = Fit.Polynomial(
                           considered.Select(q => (double)q.Time).ToArray(),
                           considered.Select(q => Math.Log(q.Intensity)).ToArray(), 2);

                        Rmsd = Math.Sqrt((considered.Sum(q => Math.Pow(
                            Evaluate.Polynomial(q.Time, lambda) - Math.Log(q.Intensity), 2))) / considered.Count);
                    }
                    else
                    {
                        Rmsd = double.NegativeInfinity;
                    }
                    // Width is the time span of the points above half maximum. Example: if those
                    // points run from 2.0 to 2.6, Fwhm is 0.6.
                    Fwhm = considered.Max(q => q.Time) -
                           considered.Min(q => q.Time);
                }
                else
                {
                    Fwhm = double.NegativeInfinity;
                    Rmsd = double.NegativeInfinity;
                }

                // Intensity-weighted mean time; ApexRetentionTime gets the same value rather than
                // the time of the tallest point. Example: intensities 10 and 30 at times 1 and 2
                // give (10+60)/40 = 1.75.
                MomentumRetentionTime = allConsideredPeaks.Sum(q => (q.Intensity * q.Time)) / allConsideredPeaks.Sum(q => q.Intensity);
                ApexRetentionTime = allConsideredPeaks.Sum(q => (q.Intensity * q.Time)) / allConsideredPeaks.Sum(q => q.Intensity);

                // Takes the intensity of the first point at or after that weighted mean. In the
                // example, 1.75 selects the point at time 2, giving 30. First throws if no point
                // qualifies.
                ApexIntensity = allConsideredPeaks.Any()
                    ? allConsideredPeaks.First(q => q.Time >= ApexRetentionTime).Intensity
                    : 0;

                // Intensity-weighted standard deviation of time around the weighted mean.
                DeltaMomentumRetentionTime = allConsideredPeaks.Any() ? Math.Sqrt(allConsideredPeaks.Sum(q => q.Intensity * Math.Pow(MomentumRetentionTime - q.Time, 2)) / allConsideredPeaks.Sum(q => q.Intensity)) : 0f;
                // Same spread, but measured around RetentionTime.
                DeltaApexRetentionTime = allConsideredPeaks.Any() ? Math.Sqrt(allConsideredPeaks.Sum(q => q.Intensity * Math.Pow(RetentionTime - q.Time, 2)) / allConsideredPeaks.Sum(q => q.Intensity)) : 0f;
            }

            // Unlike the area and mass loop, the reported bounds include the end point.
            PeakStart = allPeaks[Times.Item1].Time;
            PeakEnd = allPeaks[Times.Item2].Time;
            NumberOfPeaks = allPeaks.Count;
            PeakMassOverCharge = masses.Any() ? masses.Average() : 0f;

            // A NaN or non-positive area marks apex time and m/z as NegativeInfinity. The check
            // further down then replaces that apex time with the window start time.
            if (double.IsNaN(Area) || Area <= 0)
            {
                Area = 0.0f;
                ApexRetentionTime = double.NegativeInfinity;
                PeakMassOverCharge = double.NegativeInfinity;
            }

            // These NaN checks swap each NaN for a sentinel: 0 for width, -1 for most others,
            // start for RetentionTime.
            if (double.IsNaN(Fwhm))
            {
                Fwhm = 0;
                Console.WriteLine(@"Peak with apexRT {0} has NAN as fwhm", RetentionTime);
            }

            if (double.IsNaN(ApexIntensity))
                ApexIntensity = -1.0;

            if (double.IsNaN(RetentionTime))
                RetentionTime = start;

            if (double.IsNaN(MomentumRetentionTime))
                MomentumRetentionTime = -1.0f;

            if (double.IsNaN(ApexRetentionTime))
                ApexRetentionTime = allPeaks[Times.Item1].Time;

            // Any apex time of 0 or below, including NegativeInfinity, falls back to the time of
            // the first point in the window.
            if (ApexRetentionTime <= 0)
                ApexRetentionTime = allPeaks[Times.Item1].Time;

            if (double.IsNaN(DeltaApexRetentionTime))
                DeltaApexRetentionTime = -1.0;

            if (double.IsNaN(DeltaMomentumRetentionTime))
                DeltaMomentumRetentionTime = -1.0;

            return true;
        }


        /// <summary>
        /// Returns inclusive Peaks2D indices and also stores them in Times. Any exception returns
        /// (0,0) and leaves Times unchanged. For example, a lastPsm earlier than every point gives
        /// index -1, and the forward loop then reads [-1].
        /// </summary>
        public Tuple<int, int> CalculateStartAndEnd(float firstPsm, float lastPsm)
        {
            try
            {
                // The width 4 filter needs at least 10 points. With fewer and no Loess,
                // SmoothenedPeaks stays empty and the message below is printed.
                Smoothen(4);

                SmoothenedPeaks = SmoothenedPeaks.OrderBy(q => q.Time).ToList();

                // Both anchors are the last point at or before the given time, or -1 if there is
                // none, which clamps to 0.
                int lastPsmIndex = SmoothenedPeaks.FindLastIndex(q => q.Time <= firstPsm);
                int firstPsmIndex = SmoothenedPeaks.FindLastIndex(q => q.Time <= lastPsm);

                int startIndex = Math.Max(0, lastPsmIndex);
                int endIndex = Math.Max(0, firstPsmIndex);

                if (SmoothenedPeaks.Count > 0)
                {
                    // The missed count is never reset by a strong point, so each walk stops after
                    // MaxMissedPeaks weak points in total. Example with a limit of 2, walking back
                    // through strong, weak, strong, weak: start moves to the second strong point
                    // and the walk stops at the second weak one.
                    int missedPeaks = 0;
                    for (int i = lastPsmIndex; i >= 0; i--)
                    {
                        if (SmoothenedPeaks[i].Intensity <= peakParameters.MinIntensity)
                        {
                            missedPeaks++;
                        }
                        else
                        {
                            startIndex = i;
                        }
                        if (missedPeaks >= peakParameters.MaxMissedPeaks)
                        {
                            break;
                        }
                            
                    }

                    missedPeaks = 0;
                    for (int i = firstPsmIndex; i < SmoothenedPeaks.Count; i++)
                    {
                        if (SmoothenedPeaks[i].Intensity <= peakParameters.MinIntensity)
                        {
                            missedPeaks++;
                        }
                        else
                        {
                            endIndex = i;
                        }
                        if (missedPeaks >= peakParameters.MaxMissedPeaks)
                        {
                            break;
                        }
                            
                    }
                }
                else
                {
                    Console.WriteLine(@"Unable to calculate start/end, first PSM:{0}, last PSM: {1}", firstPsm, lastPsm);
                }
            
                // Loess output lines up with Peaks2D, so its indices are used as they are.
                // Savitzky-Golay output begins at Peaks2D index 4, hence the +4. Both are clamped
                // to the last Peaks2D index.
                if (peakParameters.LoessSmoothing)
                {
                    Times = new Tuple<int, int>(startIndex, Math.Min(endIndex, Peaks2D.Count - 1));
                    return new Tuple<int, int>(startIndex, Math.Min(endIndex, Peaks2D.Count - 1));
                }
                else
                {
                    Times = new Tuple<int, int>(Math.Min(startIndex + 4, Peaks2D.Count - 1), Math.Min(endIndex + 4, Peaks2D.Count - 1));
                    return new Tuple<int, int>(Math.Min(startIndex + 4, Peaks2D.Count - 1), Math.Min(endIndex + 4, Peaks2D.Count - 1));
                }
            }
            catch (Exception)
            {
            }

            return new Tuple<int, int>(0, 0);
        }

        /// <summary>
        /// Reference index is the last point before psm, or -1. An index of -1 makes the Peaks2D
        /// lookups below throw, which ends with Times null. Each scan step overwrites Times and
        /// re-smooths the trace.
        /// </summary>
        void DetectPeaks(double psm)
        {
            if (!Peaks2D.Any())
            {
                Times = null;
                return;
            }

            try
            {
                int psmIndex = Peaks2D.FindLastIndex(q => q.Time < psm);

                var possiblePeaks = new List<Tuple<int, int>>();

                // Steps through the time range in 0.1 increments, using each time as both anchors
                // and skipping windows shorter than MinTime.
                for (float start = (float)Peaks2D.Min(q => q.Time); start < Peaks2D.Max(q => q.Time); start += 0.1f)
                {
                    var t = CalculateStartAndEnd(start, start);
                    if (Peaks2D[t.Item2].Time - Peaks2D[t.Item1].Time < peakParameters.MinTime)
                        continue;

                    if (!possiblePeaks.Contains(t))
                    {
                        // Only the first window that contains the new start is merged. Example:
                        // existing (3,10) and new (8,15) become (3,15).
                        var overlappingPeaks =
                            possiblePeaks.Where(q => q.Item1 <= t.Item1 && q.Item2 >= t.Item1).ToList();

                        if (overlappingPeaks.Any())
                        {
                            possiblePeaks.Remove(overlappingPeaks.First());
                            possiblePeaks.Add(new Tuple<int, int>(overlappingPeaks.First().Item1, t.Item2));
                        }
                        else
                        {
                            possiblePeaks.Add(t);
                        }
                    }
                }



                _possiblePeaks = possiblePeaks;
                // A window that contains the reference index wins outright.
                var iNeedThisPeak =
                    possiblePeaks.FirstOrDefault(q => q.Item1 <= psmIndex && q.Item2 >= psmIndex);

                if (iNeedThisPeak != null)
                {
                    Times = iNeedThisPeak;
                    return;
                }

                // Otherwise takes the window with the nearest edge. Example: reference 20 scores
                // (3,10) at 10 and (25,30) at 5, so (25,30) is chosen.
                var iLikeThisPeak =
                    possiblePeaks.OrderBy(
                        q => Math.Min(Math.Abs(q.Item1 - psmIndex), Math.Abs(psmIndex - q.Item2))).FirstOrDefault();

                if (iLikeThisPeak == null)
                {
                    Times = null;
                    return;
                }

                // The nearest window is kept only if the reference lies outside it and the time
                // gap to its closer edge is under RtTolerance.
                if (iLikeThisPeak.Item1 > psmIndex && Peaks2D[iLikeThisPeak.Item1].Time - Peaks2D[psmIndex].Time < peakParameters.RtTolerance
                    || psmIndex > iLikeThisPeak.Item2 && Peaks2D[psmIndex].Time - Peaks2D[iLikeThisPeak.Item2].Time < peakParameters.RtTolerance)
                    Times = iLikeThisPeak;
                else
                {
                    Times = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Times = null;
            }
          
        }

        /// <summary>
        /// Passes the value to DetectPeaks as the reference time; the outcome is visible only
        /// through Times.
        /// </summary>
        public void CalculateStartAndEnd(double median)
        {
            DetectPeaks(median);
        }

        /// <summary>
        /// Replaces SmoothenedPeaks on every call. Width only matters without Loess.
        /// </summary>
        private void Smoothen(int width)
        {
            //https://en.wikipedia.org/wiki/Savitzky%E2%80%93Golay_filter
            SmoothenedPeaks = new List<ChromPoint>();
            
            double[] intensities = Peaks2D.Select(q => q.Intensity).ToArray();

            if (peakParameters.LoessSmoothing)
            {
                double[] times = Peaks2D.Select(q => (double) q.Time).ToArray();
                float[] mass = Peaks2D.Select(q => q.Mass).ToArray();

                // The first argument is LoessFactor divided by the trace's time span, so a factor
                // of 0.5 over 10 time units gives 0.05.
                var loess = new LoessInterpolator(
                    peakParameters.LoessFactor / (Peaks2D.Max(q => (double)q.Time) - Peaks2D.Min(q => (double)q.Time)),
                    0);

                double[] yy = loess.Smooth(times.ToArray(), intensities.ToArray());

                for (int i = 0; i < times.Count(); i++)
                {
                    SmoothenedPeaks.Add(new ChromPoint(times[i], yy[i], mass[i]));
                }
            }
            else
            {
                // Savitzky-Golay needs more than 2*width+1 points and produces Count - 2*width of
                // them. Widths other than 2, 3 and 4 leave the list empty.
                if (Peaks2D.Count > 2 * width + 1)
                {
                    if (width == 2)
                    {
                        for (int i = width; i < Peaks2D.Count - width; i++)
                        {
                            //savitzky-golay: -3 12 17 12 -3
                            double newInt = ((-3.0f * intensities[i - 2]) + (12.0f * intensities[i - 1]) +
                                             (17.0f * intensities[i]) +
                                             (12.0f * intensities[i + 1]) - (3.0f * intensities[i + 2])) / 35.0f;
                            SmoothenedPeaks.Add(new ChromPoint(Peaks2D[i].Time, newInt, Peaks2D[i].Mass));
                        }
                    }
                    else if (width == 3)
                    {
                        for (int i = width; i < Peaks2D.Count - width; i++)
                        {
                            //savitzky-golay: 5, -30, 75, 131, 75, -30, 5
                            double newInt = ((5.0f * intensities[i - 3]) + (-30.0f * intensities[i - 2]) +
                                             (75.0f * intensities[i - 1]) + (131.0f * intensities[i]) +
                                             (75.0f * intensities[i + 1]) + (-30.0f * intensities[i + 2]) +
                                             (5.0f * intensities[i + 3])) / 231.0f;
                            SmoothenedPeaks.Add(new ChromPoint(Peaks2D[i].Time, newInt, Peaks2D[i].Mass));
                        }
                    }
                    else if (width == 4)
                    {
                        //savitzky-golay: 15, -55, 30, 135, 179, 135, 30, -55, 15
                        for (int i = width; i < Peaks2D.Count - width; i++)
                        {
                            // The nine weights sum to 429, the divisor, so a constant trace passes
                            // through unchanged. The same holds for 35 and 231 above.
                            double newInt = ((15.0f * intensities[i - 4]) + (-55.0f * intensities[i - 3]) +
                                             (30.0f * intensities[i - 2]) + (135.0f * intensities[i - 1])
                                             + (179.0f * intensities[i]) + (135.0f * intensities[i + 1]) +
                                             (30.0f * intensities[i + 2]) + (-55.0f * intensities[i + 3]) +
                                             (15.0f * intensities[i + 4])) / 429.0f;
                            SmoothenedPeaks.Add(new ChromPoint(Peaks2D[i].Time, newInt, Peaks2D[i].Mass));
                        }
                    }
                }
            }
        }

    }
}
