/*
 * Holds one peak from a single spectrum at one retention time: its profile points, m/z position,
 * apex and total intensity, and Gaussian-based width and area. The first constructor takes
 * precomputed values. The second can derive intensities, the centroid position and the peak
 * parameters from the points. Static helpers compute a centroid either as an intensity-weighted
 * mean or as the vertex of a parabola fitted to log intensities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    [Serializable]
    public class Peak2D
    {
        public List<SpectrumPoint> SpectrumPoints { get; set; }

        public double TotalIntensity { get; set; }

        public double ApexIntensity { get; set; }

        public double Position { get; set; }

        public double RetentionTime { get; set; }

        public List<Peak2D> IsotopeSpectrumPoints { get; set; }

        public double Area { get; set; }
        public double Fwhm { get; set; }

        public Peak2D(List<SpectrumPoint> spectrumPoints, double retentionTime, double totalIntensity, double position)
        {
            // A sorted copy is stored and the caller's list is left unchanged. A null list stays
            // null.
            this.SpectrumPoints = spectrumPoints == null ? null : spectrumPoints.OrderBy<SpectrumPoint, float>((Func<SpectrumPoint, float>)(q => q.Position)).ToList<SpectrumPoint>();
            this.TotalIntensity = totalIntensity;
            this.Position = position;
            this.RetentionTime = retentionTime;
            // Here ApexIntensity is set to the total intensity passed in, not to a maximum over
            // points.
            this.ApexIntensity = totalIntensity;
        }

        public Peak2D(List<SpectrumPoint> spectrumPoints, double retentionTime, bool calcCentroid, bool calcIntensity, bool calcPeakParams)
        {
            // The caller's list is stored as given, unsorted. The central-three centroid uses
            // neighbouring indices, so it expects the points in position order.
            this.SpectrumPoints = spectrumPoints;
            this.RetentionTime = retentionTime;
            if (calcIntensity)
            {
                this.ApexIntensity = 0.0;
                this.TotalIntensity = 0.0;
                foreach (SpectrumPoint spectrumPoint in spectrumPoints)
                {
                    this.TotalIntensity += (double)spectrumPoint.Intensity;
                    if ((double)spectrumPoint.Intensity > this.ApexIntensity)
                        this.ApexIntensity = (double)spectrumPoint.Intensity;
                }
            }
            if (calcCentroid)
                this.Position = Peak2D.calculateCentroid_MaxQuantCentralThree(spectrumPoints);
            if (!calcPeakParams)
                return;
            // This recomputes ApexIntensity and TotalIntensity itself, so they are filled even
            // when calcIntensity is false.
            this.CalculatePeakParameters();
        }

        public static double ComputeTotalIntensity(List<SpectrumPoint> spectrumPoints)
        {
            return (double)spectrumPoints.Sum<SpectrumPoint>((Func<SpectrumPoint, float>)(t => t.Intensity));
        }

        public void RecomputePosition()
        {
            this.Position = Peak2D.calculateCentroid_MaxQuantCentralThree(this.SpectrumPoints);
        }

        public static double calculateCentroid_Average(List<SpectrumPoint> profilePoints)
        {
            double num1 = 0.0;
            double num2 = 0.0;
            foreach (SpectrumPoint profilePoint in profilePoints)
            {
                num2 += (double)profilePoint.Intensity * profilePoint.Position;
                num1 += (double)profilePoint.Intensity;
            }
            // An empty list or zero total intensity gives 0/0, which is NaN.
            return num2 / num1;
        }

        public static double calculateCentroid_MaxQuantMaxMinima(List<SpectrumPoint> profilePoints)
        {
            // Takes the index of the first point with the highest intensity and fits a parabola in
            // log space through the first point, that maximum and the last point. A zero intensity
            // gives a log of negative infinity.
            int num1 = profilePoints.FindIndex((Predicate<SpectrumPoint>)(p1 => !profilePoints.Exists((Predicate<SpectrumPoint>)(p2 => (double)p2.Intensity > (double)p1.Intensity))));
            double position1 = profilePoints[0].Position;
            double position2 = profilePoints[num1].Position;
            double position3 = profilePoints[profilePoints.Count - 1].Position;
            double num2 = Math.Log((double)profilePoints[0].Intensity);
            double num3 = Math.Log((double)profilePoints[num1].Intensity);
            double num4 = Math.Log((double)profilePoints[profilePoints.Count - 1].Intensity);
            return 0.5 * ((num3 - num4) * Math.Pow(position1, 2.0) + (num4 - num2) * Math.Pow(position2, 2.0) + (num2 - num3) * Math.Pow(position3, 2.0)) / ((num3 - num4) * position1 + (num4 - num2) * position2 + (num2 - num3) * position3);
        }

        public static double calculateCentroid_MaxQuantCentralThree(List<SpectrumPoint> profilePoints)
        {
            // The first point with maximal intensity is chosen. An empty list gives -1 here, which
            // equals Count - 1, so the edge branch below indexes -1 and throws.
            int index1 = profilePoints.FindIndex((Predicate<SpectrumPoint>)(p1 => !profilePoints.Exists((Predicate<SpectrumPoint>)(p2 => (double)p2.Intensity > (double)p1.Intensity))));
            if (profilePoints.Count == 1)
                return profilePoints[0].Position;
            // Two points give their intensity-weighted mean position.
            if (profilePoints.Count == 2)
                return (profilePoints[0].Position * (double)profilePoints[0].Intensity + profilePoints[1].Position * (double)profilePoints[1].Intensity) / ((double)profilePoints[0].Intensity + (double)profilePoints[1].Intensity);
            // A maximum at either end has no neighbour on one side, so its own position is
            // returned.
            if (index1 == 0 || index1 == profilePoints.Count - 1)
                return (double)profilePoints[index1].Position;
            double position1 = (double)profilePoints[index1 - 1].Position;
            double position2 = (double)profilePoints[index1].Position;
            double position3 = (double)profilePoints[index1 + 1].Position;
            double num1 = Math.Log((double)profilePoints[index1 - 1].Intensity);
            double num2 = Math.Log((double)profilePoints[index1].Intensity);
            double num3 = Math.Log((double)profilePoints[index1 + 1].Intensity);
            // This is the vertex of the parabola through the maximum and its two neighbours in log
            // intensity. For positions 1, 2, 3 with equal outer intensities it returns 2.
            return 0.5 * ((num2 - num3) * Math.Pow(position1, 2.0) + (num3 - num1) * Math.Pow(position2, 2.0) + (num1 - num2) * Math.Pow(position3, 2.0)) / ((num2 - num3) * position1 + (num3 - num1) * position2 + (num1 - num2) * position3);
        }

        /// <summary>
        /// Treats the points as a Gaussian over position. It computes the intensity-weighted mean,
        /// then the weighted variance scaled by n/(n-1), then FWHM as 2.3548·σ and area as
        /// apex·√(2π)·σ. A single point makes the scale factor infinite and the variance 0, so Fwhm
        /// and Area become NaN.
        /// </summary>
        public void CalculatePeakParameters()
        {
            double mean = 0.0;
            this.ApexIntensity = 0;
            this.TotalIntensity = 0;
            foreach (SpectrumPoint p in SpectrumPoints)
            {
                TotalIntensity += p.Intensity;
                if (p.Intensity > ApexIntensity) ApexIntensity = p.Intensity;
                mean += (p.Intensity * p.Position);
            }
            mean /= TotalIntensity;

            double variance = SpectrumPoints.Sum(t => Math.Pow(t.Position - mean, 2)*t.Intensity);
            variance /= TotalIntensity;
            variance *= ((double)SpectrumPoints.Count / (SpectrumPoints.Count - 1));

            double stdDev = Math.Sqrt(variance);

            this.Fwhm = 2.3548 * stdDev;
            this.Area = ApexIntensity * Math.Sqrt(2 * Math.PI) * stdDev;
        }

        public override string ToString()
        {
            // The output is "apex,position,retentionTime" with no header and no spaces.
            StringBuilder stringBuilder = new StringBuilder();
            string comma = ",";
            stringBuilder.Append(ApexIntensity);stringBuilder.Append(comma);
            stringBuilder.Append(Position);stringBuilder.Append(comma);
            stringBuilder.Append(RetentionTime);
            return stringBuilder.ToString();
        }
    }
}
