/*
 * Models one peak within a spectrum as a list of SpectrumPoint values (position and intensity)
 * plus summary values: total and apex intensity, centroid position, FWHM and area. The first
 * constructor takes precomputed values and sorts the points by position. The second keeps the list
 * as given and can compute intensities, the centroid and Gaussian width and area. Centroids come
 * either from an intensity-weighted mean or from the vertex of a parabola fitted through log
 * intensities of three points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Utils.FileTypes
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
            // The first constructor sorts a copy of the points by position. The second constructor
            // and RecomputePosition do not sort, so neighbouring indices are adjacent positions
            // only if the caller passes an ordered list.
            SpectrumPoints = spectrumPoints == null ? null : spectrumPoints.OrderBy(q => q.Position).ToList();
            TotalIntensity = totalIntensity;
            Position = position;
            RetentionTime = retentionTime;
            // No points are examined here, so apex intensity starts equal to the given total.
            ApexIntensity = totalIntensity;
        }

        public Peak2D(List<SpectrumPoint> spectrumPoints, double retentionTime, bool calcCentroid, bool calcIntensity, bool calcPeakParams)
        {
            SpectrumPoints = spectrumPoints;
            RetentionTime = retentionTime;

            if (calcIntensity)
            {
                ApexIntensity = 0;
                TotalIntensity = 0;
                foreach (SpectrumPoint sp in spectrumPoints)
                {
                    TotalIntensity += sp.Intensity;
                    if (sp.Intensity > ApexIntensity) { ApexIntensity = sp.Intensity; }
                }
            }

            if (calcCentroid)
            {
                Position = calculateCentroid_MaxQuantCentralThree(spectrumPoints);
            }

            if (calcPeakParams)
            {
                // CalculatePeakParameters recomputes TotalIntensity and ApexIntensity anyway, so
                // calcIntensity adds nothing when this flag is set.
                CalculatePeakParameters();
            }
        }

        public static double ComputeTotalIntensity(List<SpectrumPoint> spectrumPoints)
        {
            return spectrumPoints.Sum(t => t.Intensity);
        }

        public void RecomputePosition()
        {
            Position = calculateCentroid_MaxQuantCentralThree(SpectrumPoints);
        }

        /// <summary>
        /// Intensity-weighted mean position: points (100, 1) and (101, 3) give (100 + 303) / 4 =
        /// 100.75. An empty list or zero total intensity gives 0/0, which is NaN.
        /// </summary>
        public static double calculateCentroid_Average(List<SpectrumPoint> profilePoints)
        {
            double weightSum = 0;
            double weightPosition = 0;

            foreach (SpectrumPoint sp in profilePoints)
            {
                weightPosition += sp.Intensity * sp.Position;
                weightSum += sp.Intensity;
            }

            weightPosition /= weightSum;

            return weightPosition;
        }

        public static double calculateCentroid_MaxQuantMaxMinima(List<SpectrumPoint> profilePoints)
        {
            // Finds the first point that no other point exceeds, so ties resolve to the lowest
            // index. Unlike the central-three variant, the parabola here goes through the two
            // outer endpoints rather than the apex's neighbours.
            int maximumIndex = profilePoints.FindIndex(p1 => !profilePoints.Exists(p2 => p2.Intensity > p1.Intensity));
            double pLeft = profilePoints[0].Position;
            double pCenter = profilePoints[maximumIndex].Position;
            double pRight = profilePoints[profilePoints.Count - 1].Position;

            double valueLeft = Math.Log(profilePoints[0].Intensity);
            double valueCenter = Math.Log(profilePoints[maximumIndex].Intensity);
            double valueRight = Math.Log(profilePoints[profilePoints.Count - 1].Intensity);

            // Vertex of the parabola through (position, ln intensity) at three points. A
            // Gaussian's log is a parabola, so this is the Gaussian centre. Positions 1, 2, 3 with
            // log values 0, 1, 0 give 0.5 × (1 − 9) / (1 − 3) = 2.
            double positionA = 0.5 * ((valueCenter - valueRight) * Math.Pow(pLeft, 2.0) + (valueRight - valueLeft) * Math.Pow(pCenter, 2.0) + (valueLeft - valueCenter) * Math.Pow(pRight, 2.0)) / ((valueCenter - valueRight) * pLeft + (valueRight - valueLeft) * pCenter + (valueLeft - valueCenter) * pRight);

            return positionA;
        }

        public static double calculateCentroid_MaxQuantCentralThree(List<SpectrumPoint> profilePoints)
        {
            int maximumIndex = profilePoints.FindIndex(p1 => !profilePoints.Exists(p2 => p2.Intensity > p1.Intensity));

            if (profilePoints.Count == 1)
            {
                return profilePoints[0].Position;
            }

            if (profilePoints.Count == 2)
            {
                return (profilePoints[0].Position * profilePoints[0].Intensity + profilePoints[1].Position * profilePoints[1].Intensity) / (profilePoints[0].Intensity + profilePoints[1].Intensity);
            }

            // With the maximum at either end there is no neighbour on one side, so the apex
            // position is returned as it is.
            if (maximumIndex == 0 || maximumIndex == profilePoints.Count - 1)
            {
                return profilePoints[maximumIndex].Position;
            }

            double pLeft = profilePoints[maximumIndex - 1].Position;
            double pCenter = profilePoints[maximumIndex].Position;
            double pRight = profilePoints[maximumIndex + 1].Position;

            // Log of a zero intensity is negative infinity, which carries into the vertex formula.
            double valueLeft = Math.Log(profilePoints[maximumIndex - 1].Intensity);
            double valueCenter = Math.Log(profilePoints[maximumIndex].Intensity);
            double valueRight = Math.Log(profilePoints[maximumIndex + 1].Intensity);

            double positionA = 0.5 * ((valueCenter - valueRight) * Math.Pow(pLeft, 2.0) + (valueRight - valueLeft) * Math.Pow(pCenter, 2.0) + (valueLeft - valueCenter) * Math.Pow(pRight, 2.0)) / ((valueCenter - valueRight) * pLeft + (valueRight - valueLeft) * pCenter + (valueLeft - valueCenter) * pRight);

            return positionA;
        }

        /// <summary>
        /// Fits Gaussian moments: intensity-weighted mean and variance with an n/(n−1) correction,
        /// FWHM = 2.3548σ, and area = apex × √(2π) × σ. Points at 1, 2, 3 with intensities 1, 2, 1
        /// give variance 2/4 × 3/2 = 0.75 and σ ≈ 0.866. That yields FWHM ≈ 2.04 and area ≈ 2 ×
        /// 2.507 × 0.866 ≈ 4.34.
        /// </summary>
        public void CalculatePeakParameters()
        {
            double weightedMean = 0;
            ApexIntensity = 0;
            TotalIntensity = 0;
            foreach (SpectrumPoint sp in SpectrumPoints)
            {
                TotalIntensity += sp.Intensity;
                if (sp.Intensity > ApexIntensity) { ApexIntensity = sp.Intensity; }
                weightedMean += sp.Intensity * sp.Position;
            }

            weightedMean /= TotalIntensity;
            double sigma = SpectrumPoints.Sum(t => Math.Pow(t.Position - weightedMean, 2) * t.Intensity);
            sigma /= TotalIntensity;
            // With a single point, Count − 1 is zero, so the correction divides by zero.
            sigma *= SpectrumPoints.Count / (double)(SpectrumPoints.Count - 1);
            sigma = Math.Sqrt(sigma);
            Fwhm = 2.3548 * sigma;
            Area = ApexIntensity * Math.Sqrt(2 * Math.PI) * sigma;
        }

        public override string ToString()
        {
            return ApexIntensity + "," + Position + "," + RetentionTime;
        }
    }
}
