/*
 * Finds isotope peaks in centroided spectra by pairing centroids whose m/z gap matches
 * FileTypes.Static.Neutron divided by a charge. DeIsotopeCentroids edits a collection in place,
 * ordering it with the local quicksort first descending and then ascending. The two
 * DeisotopeSpectrum methods leave the input alone and return two new ascending collections: peaks
 * never found as the heavier member of a pair, and peaks never found as the lighter one. The last
 * method only sets each centroid's charge from the longest isotope ladder around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARSANO.Peakjuggler.Utils;
using Thermo.Magellan.MassSpec;

namespace GARSANO.Peakjuggler.Core.SpectrumRefinement
{
    public static class Deisotoping
    {
        /// <summary>
        /// Match window used only by DeIsotopeCentroids; the tolerance parameter of the spectrum
        /// methods hides it.
        /// </summary>
        private static double tolerance = 0.025;

        //sort within the centroid collection.
        public static void Sort(MassCentroidCollection centroids, Boolean asc)
        { QuickSort(centroids, 0, centroids.Count - 1, asc); }

        //the Quicksort implementation
        public static void QuickSort(MassCentroidCollection centroids, int left, int right, Boolean asc)
        {
            int i = left, j = right;
            // Hoare partition around the middle element, then recursion on both sides; ranges
            // under two elements return here, so Sort on an empty collection (right = -1) does
            // nothing.
            if (left >= right)
                return;
            MassCentroid pivot = centroids[(left + right) / 2];
            if (asc == true)
            {
                do
                {
                    while (centroids[i].Position < pivot.Position && i < right) { i++; }
                    while (pivot.Position < centroids[j].Position && j > left) { j--; }

                    if (i <= j)
                    {
                        MassCentroid tmp = centroids[i];
                        centroids[i] = centroids[j];
                        centroids[j] = tmp;

                        i++;
                        j--;
                    }

                } while (i <= j);
            }
            else
            {
                do
                {
                    while (centroids[i].Position > pivot.Position && i < right) { i++; }
                    while (pivot.Position > centroids[j].Position && j > left) { j--; }

                    if (i <= j)
                    {
                        MassCentroid tmp = centroids[i];
                        centroids[i] = centroids[j];
                        centroids[j] = tmp;

                        i++;
                        j--;
                    }
                } while (i <= j);
            }

            if (left < j)
                QuickSort(centroids, left, j, asc);

            if (i < right)
                QuickSort(centroids, i, right, asc);
        }

        /// <summary>
        /// Sorting descending lets the inner loop walk toward lower m/z and stop once the gap
        /// passes 2. On a match the heavier peak ctroid1 gets intensity 0, which marks it for
        /// removal, and both peaks get the charge; charges run down to 1, so the lowest matching
        /// charge is kept. Example with c = 2: peaks at x + Neutron/2 (intensity 100) and x (60)
        /// differ by Neutron/2, and 60 &gt;= 100 / 2, so the first is removed and both get charge
        /// 2.
        /// </summary>
        public static void DeIsotopeCentroids(this MassCentroidCollection centroids, short maxCharge)
        {
            double minimumIntensityRatio = 0.5;
            double minMz = 0.0;

            Sort(centroids, false);

            for (int ctroid1 = 0; ctroid1 < centroids.Count; ctroid1++)
            {
                for (int ctroid2 = ctroid1; ctroid2 < centroids.Count; ctroid2++)
                {
                    short c = maxCharge;

                    while (c > 0)
                    {
                        // The second test requires ctroid2 to be at least half of ctroid1; once
                        // ctroid1 is zeroed that bound is 0, so later matches for it only rewrite
                        // charges.
                        if (Math.Abs(centroids[ctroid1].Position - centroids[ctroid2].Position - FileTypes.Static.Neutron / c) <= tolerance &&
                            ((centroids[ctroid2].Intensity >= centroids[ctroid1].Intensity / (1.0 / minimumIntensityRatio))) &&
                            (centroids[ctroid1].Position > minMz)
                            )
                        {
                            centroids[ctroid1].Intensity = 0;
                            centroids[ctroid1].Charge = c;
                            centroids[ctroid2].Charge = c;
                        }
                        c--;
                    }

                    if (centroids[ctroid1].Position - centroids[ctroid2].Position > 2)
                    {
                        break;
                    }
                }
            }

            // Drops the zeroed peaks, including any that arrived with intensity 0.
            centroids.RemoveAll(entry => entry.Intensity == 0);
            if (centroids.Count > 0)
                Sort(centroids, true);
        }

        //Iterates the centroids and finds matching pairs for a list of charges
        public static void DeisotopeSpectrum(MassCentroidCollection massCentroids, out MassCentroidCollection c12Centroids, out MassCentroidCollection c13Centroids, int maxCharge = 6, double tolerance = 0.005)
        {
            //reverse centroids for desc order
            var centroids = massCentroids.Where(q => q.Intensity > 10000).OrderByDescending(q => q.Position).ToArray();

            // A flag turns false when its centroid is the heavier (isC12) or lighter (isC13)
            // member of a match, so a mid-envelope peak ends up in neither output and an unpaired
            // one in both. Only centroids above intensity 10000 take part.
            bool[] isC12 = Enumerable.Repeat(true, centroids.Length).ToArray();
            List<bool> isC13 = Enumerable.Repeat(true, centroids.Length).ToList();

            double mOverZThreshold = 0;
            for (var i = 0; i < centroids.Length; i++)
            {
                // Positions descend, so j moves to lower m/z and stops once the gap reaches 1.1.
                for (var j = i + 1; j < centroids.Length && (centroids[i].Position - centroids[j].Position < 1.1); j++) 
                {
                    var threshold = centroids[i].Intensity / 2.0;
                    // When a centroid already has a positive charge, only that spacing is tested;
                    // otherwise charges 1 to maxCharge are tried until one matches. Example: i at
                    // x + Neutron/2 with 100000 and j at x with 60000, no charge; 60000 > 50000
                    // and charge 2 fits, so i leaves c12 and j leaves c13.
                    if (centroids[i].Charge > 0)
                    {
                        if ((centroids[j].Intensity > threshold) && (centroids[i].Position > mOverZThreshold) && Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / (centroids[i].Charge)) <= tolerance)
                        {
                            isC12[i] = false;
                            isC13[j] = false;
                        }
                    }
                    else
                    {
                        for (short c = 1; c <= maxCharge; c++)
                        {
                            if ((centroids[j].Intensity > threshold) && (centroids[i].Position > mOverZThreshold) && Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / c) <= tolerance)
                            {
                                isC12[i] = false;
                                isC13[j] = false;
                                break;
                            }
                        }
                    }
                }
            }

            // Turns the surviving flags back into indices in the descending array, and the chosen
            // centroids are re-sorted ascending.
            var res = isC12.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h);

            c12Centroids = new MassCentroidCollection(res.Select(index => centroids[index])
                .OrderBy(q => q.Position));

            res = isC13.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h).ToList();

            c13Centroids = new MassCentroidCollection(res.Select(index => centroids[index])
                .OrderBy(q => q.Position));
        }

        /// <summary>
        /// Same pairing and flags as DeisotopeSpectrum, but any positive intensity counts and
        /// partners may lie up to 2 away. The outer loop runs through Parallel.For, and every
        /// charge from maxCharge down is tested without stopping at a match.
        /// </summary>
        public static void DeisotopeSpectrumOriginal(MassCentroidCollection massCentroids, out MassCentroidCollection c12Centroids, out MassCentroidCollection c13Centroids, int maxCharge = 6, double tolerance = 0.005)
        {
            var centroids = massCentroids.Where(q => q.Intensity > 0).OrderByDescending(q => q.Position).ToList();

            List<bool> isC12 = Enumerable.Repeat(true, centroids.Count).ToList();
            List<bool> isC13 = Enumerable.Repeat(true, centroids.Count).ToList();

            double mOverZThreshold = 0;

            Parallel.For(0, centroids.Count, delegate (int i)
            {
                for (var j = i + 1; j < centroids.Count && (centroids[i].Position - centroids[j].Position < 2); j++)
                {
                    if (centroids[i].Charge > 0)
                    {

                        if ((Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / centroids[i].Charge) <= tolerance) && (centroids[j].Intensity > (centroids[i].Intensity / 2)) && (centroids[i].Position > mOverZThreshold))
                        {
                            isC12[i] = false;
                            isC13[j] = false;
                        }
                    }
                    else
                    {
                        for (short c = (short)maxCharge; c > 0; c--)
                        {
                            if ((Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / (double)c) <= tolerance) && (centroids[j].Intensity > centroids[i].Intensity / 2) && (centroids[i].Position > mOverZThreshold))
                            {
                                isC12[i] = false;
                                isC13[j] = false;
                            }
                        }
                    }
                }
            });

            var res = isC12.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h);

            c12Centroids = new MassCentroidCollection(res.Select(index => centroids[index])
                .OrderBy(q => q.Position));

            res = isC13.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h);

            c13Centroids = new MassCentroidCollection(res.Select(index => centroids[index])
                .OrderBy(q => q.Position));
        }

        /// <summary>
        /// For each centroid and each charge from 7 down to 1, counts the peak plus consecutive
        /// isotopes at +1 to +8 and then at -1 to -2 steps of Neutron/charge. A step counts when
        /// the closest centroid lies within CalculatePpm(tryM, 5) of the target and exceeds 20% of
        /// the current intensity; each direction stops at its first miss.
        /// </summary>
        public static void DeIsotopeCentroidsGerhard(this MassCentroidCollection centroids, short maxCharge)
        {
            for (var i = 0; i < centroids.Count; i++)
            {
                var curPeak = centroids[i];
                var curInt = curPeak.Intensity;
                int? charge = (int)curPeak.Charge;
                int maxPeaks = 1;
                var maxCharge1 = -1;
                double PPM_SIZE = 5;

                for (var curCharge = 7; curCharge >= 1; curCharge--)
                {
                    int myPeaks = 1;
                    for (int i1 = 1; i1 < 9; i1++)
                    {
                        var tryM = curPeak.Position + i1 * FileTypes.Static.Neutron / (curCharge);

                        var test = centroids.FindClosestPeak(tryM);
                        if (test.Position >= tryM - FileTypes.Static.CalculatePpm(tryM, PPM_SIZE) &&
                           test.Position <= tryM + FileTypes.Static.CalculatePpm(tryM, PPM_SIZE) &&
                           test.Intensity > 0.2 * curInt)
                        {
                            myPeaks++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    for (int i1 = -1; i1 > -3; i1--)
                    {
                        var tryM = curPeak.Position + i1 * FileTypes.Static.Neutron / (curCharge);

                        var test = centroids.FindClosestPeak(tryM);
                        if (test.Position >= tryM - FileTypes.Static.CalculatePpm(tryM, PPM_SIZE) &&
                           test.Position <= tryM + FileTypes.Static.CalculatePpm(tryM, PPM_SIZE) &&
                           test.Intensity > 0.2 * curInt)
                        {
                            myPeaks++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Ties go to the lower charge because of >= and the descending loop, so a peak
                    // with no partners gets charge 1. Example: isotopes at x + Neutron/2 and x +
                    // Neutron give charge 2 a count of 3 and charge 1 a count of 2, so charge 2
                    // wins.
                    if (myPeaks >= maxPeaks)
                    {
                        maxPeaks = myPeaks;
                        maxCharge1 = curCharge;
                    }
                }
                // Only Charge changes here, so every centroid's search sees the same positions and
                // intensities.
                curPeak.Charge = (short)maxCharge1;
            }
        }
    }

}
