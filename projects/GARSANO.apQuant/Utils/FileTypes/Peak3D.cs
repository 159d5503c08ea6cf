/*
 * Measures one chromatographic peak from a list of time/intensity/mass points. It smooths the
 * trace and cuts it into candidate segments. It then picks the segment that holds, or lies near, a
 * given identification time and stores its bounds in Times. CalculatePeakParameters reads Times,
 * or finds bounds from explicit start/end times, and fills area, widths, apex, moments and shape
 * statistics. The detection entry points must run before the parameter calculation for that
 * calculation to cover a detected segment. Otherwise it covers the default pair (0,0), which is
 * only the first point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARSANO.apQuant.Utils;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using MathNet.Numerics.Statistics;
using Accord.Statistics;
using Accord.Math;

namespace GARSANO.apQuant.Utils.FileTypes {
    [Serializable]
    public class Peak3D {
        /// <summary>
        /// Thresholds and switches used by smoothing and boundary detection: minimum intensity,
        /// percentage cutoff, missed-point limit, minimum time, retention time tolerance and the
        /// loess settings.
        /// </summary>
        private PeakParameters peakParameters;

        public List<ChromPoint> Peaks2D { get; set; }
        public List<ChromPoint> SmoothenedPeaks { get; set; }
        public double? Fwhm { get; set; }
        public double? CustomPeakWidth { get; set; }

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
        public double NumberOfPeaks { get; set; }
        public int NumberOfDataPoints { get; set; }
        public double AverageCycleTime { get; set; }
        public double MaxCycleTime { get; set; }
        public int Reason { get; set; }
        public double Rmsd { get; set; }
        public double HighestIntensity { get; set; }
        public double HighestIntensityTime { get; set; }

        public double Skewness { get; set; }
        public double Kurtosis { get; set; }

        /// <summary>
        /// Inclusive start/end indices into the time-sorted points used by CalculatePeakParameters.
        /// Detection sets it to null when no suitable segment is found.
        /// </summary>
        public Tuple<int, int> Times = new Tuple<int, int>(0, 0);
        /// <summary>
        /// Candidate segments as inclusive index pairs into SmoothenedPeaks, not into Peaks2D.
        /// </summary>
        private List<Tuple<int, int>> _possiblePeaks = new List<Tuple<int, int>>();

        /// <summary>
        /// With calcPeakParams set, parameters are computed at once with default arguments, so they
        /// cover whatever Times holds at that moment.
        /// </summary>
        public Peak3D(List<ChromPoint> peaks2D, bool calcPeakParams, PeakParameters peakParams) {
            Peaks2D = peaks2D;
            peakParameters = peakParams;
            if (calcPeakParams)
            {
                CalculatePeakParameters();
            }
        }


        /// <summary>
        /// Integrates and characterises the points between Times, or between start and end when
        /// both are non-zero. Returns false only for an empty point list. When a nonzero start or
        /// end selects a range, the points used are whichever set is sorted below, smoothed or raw.
        /// </summary>
        public bool CalculatePeakParameters(double start = 0, double end = 0, bool useSmoothened = false, bool fwhmInterpolation = true, double customPeakWidthIntensity = 0.5) {
            // With no points, the peak is marked as absent with reason code 3, and nothing else is
            // touched.
            if (!Peaks2D.Any()) {
                Area = 0;
                ApexRetentionTime = double.NegativeInfinity;
                PeakMassOverCharge = double.NegativeInfinity;
                Reason = 3;
                return false;
            }
            ApexIntensity = 0;
            List<ChromPoint> chroms;
            if (useSmoothened) {
                chroms = SmoothenedPeaks.OrderBy(q => q.Time).ToList();
            } else {
                chroms = Peaks2D.OrderBy(q => q.Time).ToList();
            }

            // && binds tighter than ||, so explicit bounds are used when both are non-zero, and
            // they are also searched when detection left Times null.
            if (start != 0 && end != 0 || Times == null) {
                var startIndex = 0;
                // A negative BinarySearch result is the complement of the insertion index. For
                // times [1.0, 1.2, 1.4] and start 1.1 the result is ~1, giving index 1, the first
                // point at or after the time.
                startIndex = chroms.Select(q => q.Time).ToList().BinarySearch((float)start);
                if (startIndex < 0) {
                    startIndex = ~startIndex;
                }

                // A time past the last point yields Count, which is pulled back to the last valid
                // index.
                if (startIndex == chroms.Count) {
                    startIndex--;
                }

                var endIndex = 0;
                endIndex = chroms.Select(q => q.Time).ToList().BinarySearch((float)end);
                if (endIndex < 0) {
                    endIndex = ~endIndex;
                }

                if (endIndex == chroms.Count) {
                    endIndex--;
                }

                Times = new Tuple<int, int>(startIndex, endIndex);
            }


            var masses = new List<double>();

            Area = 0;

            // Trapezoid integration over consecutive points. For example, (1.0, 100) and (1.1,
            // 300) add 0.1 * 200 = 20, which becomes 1200 after the scaling by 60 below.
            for (var i = Times.Item1; i <= Times.Item2; i++) {
                // HighestIntensity is not reset here, so it only ever rises across repeated calls.
                if (chroms[i].Intensity > HighestIntensity) {
                    HighestIntensity = chroms[i].Intensity;
                    HighestIntensityTime = chroms[i].Time;
                }
                masses.Add(chroms[i].Mass);
                if (i < Times.Item2) {
                    Area += (chroms[i + 1].Time - chroms[i].Time) * ((chroms[i].Intensity + chroms[i + 1].Intensity) / 2.0);
                }
            }

            // Area, cycle times and widths are all multiplied by 60, while PeakStart, PeakEnd and
            // the retention times stay in the input time unit.
            Area *= 60.0;

            RetentionTime *= 60;

            PeakStart = chroms[Times.Item1].Time;
            PeakEnd = chroms[Times.Item2].Time;

            // NumberOfPeaks counts every point in the trace, not only those inside the bounds.
            NumberOfPeaks = chroms.Count;

            PeakMassOverCharge = masses.Any() ? masses.Average() : 0;

            NumberOfDataPoints = (Times.Item2 - Times.Item1) + 1;

            // Average spacing between the points in the bounds. For example, 5 points from 10.0 to
            // 10.2 give 60 * 0.2 / 4 = 3.
            AverageCycleTime = (NumberOfDataPoints > 1) ? 60.0 * (PeakEnd - PeakStart) / (NumberOfDataPoints - 1.0) : 0;

            MaxCycleTime = 0;
            for (var i = Times.Item1; i < Times.Item2; i++) {
                MaxCycleTime = Math.Max(MaxCycleTime, 60f * (chroms[i + 1].Time - chroms[i].Time));
            }

            // Selection is by time rather than by index, so points sharing a boundary time are all
            // included.
            var selectedPeaks = chroms.Where(p => p.Time >= PeakStart && p.Time <= PeakEnd).ToList();

            // Fewer than three positive points is reason 4 and forces the area to zero. A
            // non-positive total intensity is reason 2. Both reset the width, shape and moment
            // fields to their "missing" values.
            if (selectedPeaks.Count(p => p.Intensity > 0) < 3) {
                DeltaMomentumRetentionTime = -1;
                MomentumRetentionTime = -1;
                Reason = 4;
                Fwhm = null;
                CustomPeakWidth = null;
                Rmsd = double.NaN;
                Skewness = double.NaN;
                Kurtosis = double.NaN;
                Area = 0;
            } else if (selectedPeaks.Sum(p => p.Intensity) <= 0) {
                DeltaMomentumRetentionTime = -1;
                MomentumRetentionTime = -1;
                Reason = 2;
                Fwhm = null;
                CustomPeakWidth = null;
                Rmsd = double.NaN;
                Skewness = double.NaN;
                Kurtosis = double.NaN;
            } else {
                double maxInt = selectedPeaks.Max(q => q.Intensity);
                if (maxInt > 0) {
                    // Keeps only the points above half the maximum intensity, compared on the log
                    // scale. A Gaussian peak's log intensity is a parabola, so the quadratic fit
                    // below measures how far the top of the peak departs from that shape.
                    var logpeaks = selectedPeaks.Where(q => q.Intensity > 0 && Math.Log(q.Intensity) > Math.Log(maxInt / 2)).ToList();
                    // Needs more than five points for the fit; otherwise Rmsd is NaN.
                    if (logpeaks.Count > 5) {
                        double[] polynomial;
                        polynomial = Fit.Polynomial(logpeaks.Select(q => (double)q.Time).ToArray(), logpeaks.Select(q => Math.Log(q.Intensity)).ToArray(), 2, DirectRegressionMethod.QR);

                        var rmsd = logpeaks.Sum(q => Math.Pow(Polynomial.Evaluate(q.Time, polynomial) - Math.Log(q.Intensity), 2));
                        // Root mean square of the residuals between log intensity and the fitted
                        // parabola.
                        Rmsd = Math.Sqrt(rmsd / logpeaks.Count);
                    } else {
                        Rmsd = double.NaN;
                    }

                    if (fwhmInterpolation) {
                        double lower;
                        double higher;
                        CalculatePeakWidth(0.5, selectedPeaks, maxInt, out lower, out higher);
                        // CalculatePeakWidth reports "not found" as zero, so a missing crossing on
                        // either side leaves the width null.
                        if (higher != 0 && lower != 0) {
                            Fwhm = Math.Abs(higher - lower) * 60;
                        } else {
                            Fwhm = null;
                        }

                        CalculatePeakWidth(customPeakWidthIntensity, selectedPeaks, maxInt, out lower, out higher);
                        if (higher != 0 && lower != 0) {
                            CustomPeakWidth = Math.Abs(higher - lower) * 60;
                        } else {
                            CustomPeakWidth = null;
                        }
                    } else {
                        // Without interpolation, the width is the time span of the sampled points
                        // above half the maximum, and the custom width is the span above maxInt
                        // times customPeakWidthIntensity.
                        Fwhm = (logpeaks.Max(q => q.Time) - logpeaks.Min(q => q.Time)) * 60;

                        var midlogpeaks = selectedPeaks.Where(q => q.Intensity > 0 && Math.Log(q.Intensity) > Math.Log(maxInt * customPeakWidthIntensity)).ToList();
                        CustomPeakWidth = (midlogpeaks.Max(q => q.Time) - midlogpeaks.Min(q => q.Time)) * 60;
                    }

                    // Skewness and kurtosis are taken over the intensity values alone, as a
                    // sample, without their times.
                    var skewnessKurtosis = selectedPeaks.Select(peak => (double)peak.Intensity).SkewnessKurtosis();
                    Skewness = skewnessKurtosis.Item1;
                    Kurtosis = skewnessKurtosis.Item2;

                } else {
                    Fwhm = null;
                    CustomPeakWidth = null;
                    Rmsd = double.NaN;
                    Skewness = double.NaN;
                    Kurtosis = double.NaN;
                }
                // The apex is the first point that reaches the maximum intensity.
                var apex = selectedPeaks.Any() ? selectedPeaks.FirstOrDefault(q => q.Intensity == selectedPeaks.Max(r => r.Intensity)) : new ChromPoint(0.0f, 0.0f, 0.0f);
                // Intensity-weighted mean time. For example, intensities 1, 2, 1 at times 1, 2, 3
                // give 8 / 4 = 2.
                MomentumRetentionTime = selectedPeaks.Sum(q => q.Intensity * q.Time) / selectedPeaks.Sum(q => q.Intensity);
                ApexRetentionTime = apex.Time;
                ApexIntensity = apex.Intensity;
                // Intensity-weighted standard deviation around the weighted mean. The next line
                // computes the same deviation around the apex time.
                DeltaMomentumRetentionTime = selectedPeaks.Any() ? Math.Sqrt(selectedPeaks.Sum(q => q.Intensity * Math.Pow(MomentumRetentionTime - q.Time, 2)) / selectedPeaks.Sum(q => q.Intensity)) : 0;
                DeltaApexRetentionTime = selectedPeaks.Any() ? Math.Sqrt(selectedPeaks.Sum(q => q.Intensity * Math.Pow(ApexRetentionTime - q.Time, 2)) / selectedPeaks.Sum(q => q.Intensity)) : 0;
            }

            // Any area of 30000 or less, after the scaling by 60, counts as no peak. The area is
            // zeroed and the apex time and m/z are set to negative infinity, while the return
            // value stays true.
            if (double.IsNaN(Area) || Area <= 30000) {
                Area = 0;
                ApexRetentionTime = double.NegativeInfinity;
                PeakMassOverCharge = double.NegativeInfinity;
            }

            if (double.IsNaN(ApexIntensity)) {
                ApexIntensity = -1;
            }

            // The remaining checks replace NaN results with fallbacks: -1 for moments and deltas,
            // the start time for RetentionTime, and the first bound's time for the apex.
            if (double.IsNaN(RetentionTime)) {
                RetentionTime = start;
            }

            if (double.IsNaN(MomentumRetentionTime)) {
                MomentumRetentionTime = -1;
            }

            if (double.IsNaN(ApexRetentionTime)) {
                ApexRetentionTime = chroms[Times.Item1].Time;
            }
            if (double.IsNaN(DeltaApexRetentionTime)) {
                DeltaApexRetentionTime = -1;
            }
            if (double.IsNaN(DeltaMomentumRetentionTime)) {
                DeltaMomentumRetentionTime = -1;
            }
            return true;
        }

        /// <summary>
        /// Finds the times where the trace crosses maxInt * fwhmPeakWidthRatio. It scans inward
        /// from the left for the first point at or above the threshold and, independently, inward
        /// from the right. Each crossing is placed by linear interpolation between that point and
        /// its outer neighbour. For example, with neighbour (1.0, 40), point (1.1, 80), max 100 and
        /// ratio 0.5, m = 0.1 / 40 = 0.0025 and q = 0.9, so lower = 0.0025 * 50 + 0.9 = 1.025.
        /// </summary>
        private static void CalculatePeakWidth(double fwhmPeakWidthRatio, List<ChromPoint> selectedPeaks, double maxInt, out double lower, out double higher) {
            lower = 0;
            higher = 0;
            // The loop starts at 1 so that every left candidate has an outer neighbour at i - 1.
            // The right side mirrors it with the neighbour at Count - i.
            for (var i = 1; i < selectedPeaks.Count; i++) {
                // Zero marks "not yet found", and each side stops updating once it holds a value.
                if (lower == 0) {
                    if (selectedPeaks[i].Intensity >= maxInt * fwhmPeakWidthRatio) {
                        var pN = selectedPeaks[i - 1];
                        var pN1 = selectedPeaks[i];
                        var m = (pN1.Time - pN.Time) / (pN1.Intensity - pN.Intensity);
                        var q = pN.Time - (m * pN.Intensity);
                        lower = m * maxInt * fwhmPeakWidthRatio + q;
                    }
                }

                if (higher == 0) {
                    if (selectedPeaks[selectedPeaks.Count - i - 1].Intensity >= maxInt * fwhmPeakWidthRatio) {
                        var pN = selectedPeaks[selectedPeaks.Count - 1 - i];
                        var pN1 = selectedPeaks[selectedPeaks.Count - i];
                        var m = (pN1.Time - pN.Time) / (pN1.Intensity - pN.Intensity);
                        var q = pN.Time - (m * pN.Intensity);
                        higher = m * maxInt * fwhmPeakWidthRatio + q;
                    }
                }

                // Both crossings found; further points cannot change them.
                if (higher != 0 && lower != 0) {
                    break;
                }
            }
        }


        /// <summary>
        /// Grows a window outward from the smoothed indices of the first and last identification
        /// times and stores the result in Times. On any exception it logs and returns (0,0) without
        /// updating Times. An empty smoothed list makes Max throw, so it ends there.
        /// </summary>
        public Tuple<int, int> CalculateStartAndEnd(float firstPsm, float lastPsm) {
            try {
                Smoothen(4);

                SmoothenedPeaks = SmoothenedPeaks.OrderBy(q => q.Time).ToList();

                var maximum = SmoothenedPeaks.Max(q => q.Intensity);
                // Last smoothed point at or before each time. -1 when every point is later, in
                // which case the matching loop does not run and the bound stays 0.
                var psm1 = SmoothenedPeaks.FindLastIndex(q => q.Time <= firstPsm);
                var psm2 = SmoothenedPeaks.FindLastIndex(q => q.Time <= lastPsm);

                var start = Math.Max(0, psm1);
                var end = Math.Max(0, psm2);

                if (SmoothenedPeaks.Count > 0) {
                    var missedPeaks = 0;
                    // Walks left, moving start to each point that passes both the absolute and the
                    // relative intensity threshold. The miss count is never reset, so the walk
                    // stops after MaxMissedPeaks failing points in total, not in a row.
                    for (var i = psm1; i >= 0; i--) {
                        if (SmoothenedPeaks[i].Intensity <= peakParameters.MinIntensity ||
                        SmoothenedPeaks[i].Intensity < (peakParameters.PercentageCutoff) * (maximum / 100.0)) {
                            missedPeaks++;
                        } else {
                            start = i;
                        }
                        if (missedPeaks >= peakParameters.MaxMissedPeaks)
                            break;
                    }

                    missedPeaks = 0;
                    // Same rule walking right from the last identification time to set end.
                    for (var i = psm2; i >= 0 && i < SmoothenedPeaks.Count; i++) {
                        if (SmoothenedPeaks[i].Intensity <= peakParameters.MinIntensity ||
                        SmoothenedPeaks[i].Intensity < (peakParameters.PercentageCutoff) * (maximum / 100.0)) {
                            missedPeaks++;
                        } else {
                            end = i;
                        }
                        if (missedPeaks >= peakParameters.MaxMissedPeaks)
                            break;
                    }
                } else {
                    Console.WriteLine("Unable to calculate start/end, first PSM:{0}, last PSM: {1}", firstPsm, lastPsm);
                }

                if (peakParameters.LoessSmoothing) {
                    Times = new Tuple<int, int>(start, Math.Min(end, Peaks2D.Count - 1));
                    return new Tuple<int, int>(start, Math.Min(end, Peaks2D.Count - 1));
                } else {
                    // Without loess, smoothing drops the first four points, so smoothed index k is
                    // original index k + 4. The end is also clamped to the last original point.
                    Times = new Tuple<int, int>(start + 4, Math.Min(end + 4, Peaks2D.Count - 1));
                    return new Tuple<int, int>(start + 4, Math.Min(end + 4, Peaks2D.Count - 1));
                }
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                Console.Write(e.StackTrace + "\n");
            }
            return new Tuple<int, int>(0, 0);
        }

        /// <summary>
        /// Sweeps a probe time across the trace in steps of 0.1. At each step it grows a window
        /// with CalculateStartAndEnd, which also overwrites Times. Windows shorter than MinTime,
        /// and exact duplicates, are skipped. A window overlapping an earlier one that starts no
        /// later is merged into it by taking the new end.
        /// </summary>
        void PeakDetectionOld(double psm) {
            var possiblePeaks = new List<Tuple<int, int>>();
            Smoothen(4);

            SmoothenedPeaks = SmoothenedPeaks.OrderBy(q => q.Time).ToList();
            var maximum = SmoothenedPeaks.Max(q => q.Intensity);

            var minimum = Peaks2D.Min(q => q.Time);
            var max = Peaks2D.Max(q => q.Time);
            while (minimum < max) {
                var boundaries = CalculateStartAndEnd(minimum, minimum);
                if (Peaks2D[boundaries.Item2].Time - Peaks2D[boundaries.Item1].Time < peakParameters.MinTime ||
                possiblePeaks.Contains(boundaries)) {
                    minimum += .1f;
                    continue;
                }
                var overlapped = possiblePeaks.Where(q => q.Item1 <= boundaries.Item1 && !(q.Item2 < boundaries.Item1)).ToList();
                if (overlapped.Any()) {
                    possiblePeaks.Remove(overlapped.First());
                    possiblePeaks.Add(new Tuple<int, int>(overlapped.First().Item1, boundaries.Item2));
                } else {
                    possiblePeaks.Add(boundaries);
                }
                minimum += .1f;
            }
            _possiblePeaks = possiblePeaks;
        }

        /// <summary>
        /// Cuts the smoothed trace into segments. A point ends a segment when it is below
        /// MinIntensity, below PercentageCutoff percent of the maximum, or a strict local minimum.
        /// Each segment runs from the previous boundary to the current one. The hash set only
        /// prevents duplicate pairs.
        /// </summary>
        void PeakDetectionNew(double psm) {
            var possiblePeaks = new List<Tuple<int, int>>();
            var possiblePeaksHash = new HashSet<Tuple<int, int>>();
            Smoothen(4);

            SmoothenedPeaks = SmoothenedPeaks.OrderBy(q => q.Time).ToList();
            double maximum = SmoothenedPeaks.Max(q => q.Intensity);

            var last = SmoothenedPeaks.Count - 1;

            var lastMinima = 0;

            Tuple<int, int> newPossiblePeak;
            double intensityOfLocalPeak = 0; //holds intensity of last possible peak
            // Only interior points are checked, so each has neighbours on both sides.
            for (var i = 1; i < SmoothenedPeaks.Count - 1; i++) { //start at 1 and end one before to prevent out of range exception

                //calcuate if current datapoint is a possible peak
                if (SmoothenedPeaks[i - 1].Intensity < SmoothenedPeaks[i].Intensity) {
                    if (SmoothenedPeaks[i + 1].Intensity < SmoothenedPeaks[i].Intensity) {
                        intensityOfLocalPeak = SmoothenedPeaks[i].Intensity;
                    }
                }

                //check if current datapoint is the end of a peak
                if (!(SmoothenedPeaks[i].Intensity < peakParameters.MinIntensity ||
                    (SmoothenedPeaks[i].Intensity / maximum) < (peakParameters.PercentageCutoff / 100.0) ||
                    (SmoothenedPeaks[i + 1].Intensity > SmoothenedPeaks[i].Intensity &&
                    SmoothenedPeaks[i - 1].Intensity > SmoothenedPeaks[i].Intensity))) {
                    // A point that is none of the three boundary kinds stays inside the current
                    // segment.
                    continue;
                }

                last = i;

                //check if previous maxima was high enough to actualy be a peak
                if (intensityOfLocalPeak > 0) {
                    // If the valley at the start of this segment is higher than half the local
                    // maximum seen since, the dip is too shallow to separate two peaks. The
                    // previous segment is dropped and its start is reused, which merges the two.
                    // For example, a valley of 60 under a local maximum of 100 merges, while 40
                    // does not.
                    if (SmoothenedPeaks[lastMinima].Intensity > intensityOfLocalPeak / 2) {//currently hard coded that minima must be half previous maxima
                        //if current peak is too close, extend previous peak and do not start a new one
                        if (possiblePeaks.Any()) {
                            lastMinima = possiblePeaks.Last().Item1;
                            possiblePeaksHash.Remove(possiblePeaks[possiblePeaks.Count - 1]);
                            possiblePeaks.RemoveAt(possiblePeaks.Count - 1);
                        }
                    }

                }
                // Cleared after every boundary, so the check above compares only against a maximum
                // seen inside the segment just closed.
                intensityOfLocalPeak = 0;//reset to no local peak

                newPossiblePeak = Tuple.Create<int, int>(lastMinima, last);
                if (!possiblePeaksHash.Contains(newPossiblePeak)) {
                    possiblePeaksHash.Add(newPossiblePeak);
                    possiblePeaks.Add(newPossiblePeak);
                }

                lastMinima = i;
            }

            //Add if last peak was missed
            newPossiblePeak = Tuple.Create<int, int>(lastMinima, SmoothenedPeaks.Count - 1);
            if (!possiblePeaksHash.Contains(newPossiblePeak)) {
                possiblePeaksHash.Add(newPossiblePeak);
                possiblePeaks.Add(newPossiblePeak);
            }

            //remove peaks below min peak time
            for (var i = possiblePeaks.Count - 1; i >= 0; i--) {
                var boundaries = possiblePeaks[i];
                if (SmoothenedPeaks[boundaries.Item2].Time - SmoothenedPeaks[boundaries.Item1].Time < peakParameters.MinTime) {
                    possiblePeaks.RemoveAt(i);
                }
            }
            _possiblePeaks = possiblePeaks;
        }

        /// <summary>
        /// Sets Times to the detected segment that contains the identification time psm. Failing
        /// that, it uses the nearest segment if its edge lies within RtTolerance. Otherwise,
        /// including for a negative psm, an empty trace or any exception, Times is null. Indices
        /// are shifted back to Peaks2D positions by the smoothing offset.
        /// </summary>
        private void DetectPeaks(double psm) {
            if (!Peaks2D.Any()) {
                Times = null;
                return;
            }
            try {
                PeakDetectionNew(psm);
                if (psm < 0) {
                    Times = null;
                    return;
                }

                var offset = peakParameters.LoessSmoothing ? 0 : 4;
                // Last smoothed point strictly before psm, clamped to 0 when psm is at or before
                // the first point.
                var psmIndex = SmoothenedPeaks.FindLastIndex(q => q.Time < psm);
                if (psmIndex < 0) {
                    psmIndex = 0;
                }

                var overlappingPeaks = _possiblePeaks.FirstOrDefault(q => q.Item1 <= psmIndex && !(q.Item2 < psmIndex));
                if (overlappingPeaks != null) {
                    Times = new Tuple<int, int>(overlappingPeaks.Item1 + offset, overlappingPeaks.Item2 + offset);
                    return;
                }

                // Ranks segments by the closer of the two end distances. For example, with
                // psmIndex 24, segment (10,20) scores min(14, 4) = 4 and beats (30,40) at min(6,
                // 16) = 6.
                overlappingPeaks = _possiblePeaks.OrderBy(q => Math.Min(Math.Abs(q.Item1 - psmIndex), Math.Abs(psmIndex - q.Item2))).FirstOrDefault();
                if (overlappingPeaks == null) {
                    Times = null;
                    return;
                }
                // The nearest segment is accepted only when psm lies outside it and the time gap
                // to its nearer edge is below RtTolerance.
                if ((overlappingPeaks.Item1 > psmIndex && SmoothenedPeaks[overlappingPeaks.Item1].Time - SmoothenedPeaks[psmIndex].Time < peakParameters.RtTolerance) ||
                    (psmIndex > overlappingPeaks.Item2 && SmoothenedPeaks[psmIndex].Time - SmoothenedPeaks[overlappingPeaks.Item2].Time < peakParameters.RtTolerance)) {

                    Times = new Tuple<int, int>(overlappingPeaks.Item1 + offset, overlappingPeaks.Item2 + offset);
                    return;
                }
                Times = null;
                return;
            } catch (Exception e) {
                Console.WriteLine(e.Message);
                Times = null;
                return;
            }
        }


        /// <summary>
        /// Public entry for detection. Only Times changes, so CalculatePeakParameters must be
        /// called afterwards to turn the bounds into measurements.
        /// </summary>
        public void CalculateStartAndEnd(double median) {
            DetectPeaks(median);
            return;
        }

        /// <summary>
        /// Fills SmoothenedPeaks from Peaks2D, which is assumed to be sorted by time. Loess keeps
        /// one point per input, while the convolution branch returns Count - 2 * width points that
        /// start at original index width. Any other width, or too few points, leaves the list
        /// empty.
        /// </summary>
        void Smoothen(int width) {
            SmoothenedPeaks = new List<ChromPoint>();
            var intensities = Peaks2D.Select(q => (double)q.Intensity).ToArray();
            if (peakParameters.LoessSmoothing) {
                var timesToSmoothen = Peaks2D.Select(q => (double)q.Time).ToArray();
                var massToSmoothen = Peaks2D.Select(q => q.Mass).ToArray();
                // The loess bandwidth is LoessFactor divided by the time span of the trace.
                var interpolator = new LoessInterpolator(
                    peakParameters.LoessFactor / (Peaks2D.Max(q => q.Time) - Peaks2D.Min(q => q.Time)),
                    0
                );
                var newIntensities = interpolator.Smooth(timesToSmoothen.ToArray(), intensities.ToArray());
                for (int i = 0; i < timesToSmoothen.Count(); i++) {
                    SmoothenedPeaks.Add(new ChromPoint(timesToSmoothen[i], newIntensities[i], massToSmoothen[i]));
                }
            } else {
                // Needs more than 2 * width + 1 points, so that at least one full window fits.
                if (Peaks2D.Count > 2 * width + 1) {
                    if (width == 2) {
                        for (var i = width; i < Peaks2D.Count - width; i++) {
                            // Fixed symmetric Savitzky-Golay style weights whose sum equals the
                            // divisor (35, 231, 429), so a constant signal passes through
                            // unchanged.
                            var intensity = (-3 * intensities[i - 2] + 12 * intensities[i - 1] + 17 * intensities[i] + 12 * intensities[i + 1] - 3 * intensities[i + 2]) / 35.0;
                            SmoothenedPeaks.Add(new ChromPoint(Peaks2D[i].Time, intensity, Peaks2D[i].Mass));
                        }
                    } else if (width == 3) {
                        for (var i = width; i < Peaks2D.Count - width; i++) {
                            var intensity = (5 * intensities[i - 3] - 30 * intensities[i - 2] + 75 * intensities[i - 1] + 131 * intensities[i] + 75 * intensities[i + 1] - 30 * intensities[i + 2] + 5 * intensities[i + 3]) / 231.0;
                            SmoothenedPeaks.Add(new ChromPoint(Peaks2D[i].Time, intensity, Peaks2D[i].Mass));
                        }
                    } else if (width == 4) {
                        for (var i = width; i < Peaks2D.Count - width; i++) {
                            var intensity = (15 * intensities[i - 4] - 55 * intensities[i - 3] + 30 * intensities[i - 2] + 135 * intensities[i - 1] + 179 * intensities[i] + 135 * intensities[i + 1] + 30 * intensities[i + 2] - 55 * intensities[i + 3] + 15 * intensities[i + 4]) / 429.0;
                            SmoothenedPeaks.Add(new ChromPoint(Peaks2D[i].Time, intensity, Peaks2D[i].Mass));
                        }
                    }
                }
            }

        }
    }
}
