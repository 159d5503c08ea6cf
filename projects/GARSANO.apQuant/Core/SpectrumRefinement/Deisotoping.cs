/*
 * Separates isotope peaks from mass centroids by finding pairs whose position gap equals the
 * Neutron constant divided by a charge. DeIsotopeCentroids works in place: it sorts with the
 * custom QuickSort, zeroes and removes the heavier peak of each matched pair, and tags both peaks
 * with a charge. DeisotopeSpectrum and DeisotopeSpectrumOriginal leave the input alone and return
 * two new ascending collections, built from flags that mark which peaks were matched as the
 * heavier or lighter partner. DeIsotopeCentroidsSyvilin only assigns a charge to each centroid,
 * scoring each candidate charge by how many neighbouring isotope peaks fall within a ppm window.
 */
using GARSANO.apQuant.Utils;
using FileTypes = GARSANO.apQuant.Utils.FileTypes;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.apQuant.Core.SpectrumRefinement
{
    // Heuristic method to guess both the charge of and remove the other isotope peaks from the centroids of a spectrum.
    // NOT idempotent only for those centroids whose charge has been guessed already.
    // This issue is due to the MS peaks configuration in which plus peaks can be confused with minus peaks at the following level.

    public static class Deisotoping
    {
        /// <summary>
        /// Absolute m/z tolerance used by DeIsotopeCentroids. The DeisotopeSpectrum methods take
        /// their own tolerance parameter of the same name, which hides this field.
        /// </summary>
        private static double tolerance = 0.025;

        /// <summary>
        /// Sorts in place by Position, ascending when asc is true and descending otherwise. The
        /// count guard is needed because QuickSort on an empty collection would read the pivot at
        /// index 0.
        /// </summary>
        public static void Sort(MassCentroidCollection centroids, bool asc)
        {
            if (centroids.Count > 0)
            {
                QuickSort(centroids, 0, centroids.Count - 1, asc);
            }
        }

        // Custom quicksort, because MassCentroidCollection only implements IList which is not an Ilistsortable.
        public static void QuickSort(MassCentroidCollection centroids, int left, int right, bool asc)
        {
            int i = left;
            int j = right;
            // Hoare-style partition around the middle element: i moves right past positions that
            // belong left of the pivot, j moves left past ones that belong right of it, and
            // out-of-order pairs are swapped until the pointers cross.
            MassCentroid pivot = centroids[(left + right) / 2];

            if (asc)
            {
                while (i <= j)
                {
                    // The i < right and j > left bounds keep both scans inside the current range.
                    while (centroids[i].Position < pivot.Position && i < right)
                    {
                        i++;
                    }

                    while (pivot.Position < centroids[j].Position && j > left)
                    {
                        j--;
                    }

                    if (i <= j)
                    {
                        MassCentroid temp = centroids[i];
                        centroids[i] = centroids[j];
                        centroids[j] = temp;
                        i++;
                        j--;
                    }
                }
            }
            else
            {
                // Mirror of the ascending branch with the comparisons flipped, so larger positions
                // end up on the left.
                while (i <= j)
                {
                    while (centroids[i].Position > pivot.Position && i < right)
                    {
                        i++;
                    }

                    while (pivot.Position > centroids[j].Position && j > left)
                    {
                        j--;
                    }

                    if (i <= j)
                    {
                        MassCentroid temp = centroids[i];
                        centroids[i] = centroids[j];
                        centroids[j] = temp;
                        i++;
                        j--;
                    }
                }
            }

            // After crossing, left..j and i..right are the two partitions, and each recurses only
            // if it has more than one element. Example, [3,1,2] ascending: the pivot is 1, and the
            // first pass swaps 3 and 1 into [1,3,2] with j=0 and i=1. Only range 1..2 then
            // recurses, and one more swap gives [1,2,3].
            if (left < j)
            {
                QuickSort(centroids, left, j, asc);
            }

            if (i < right)
            {
                QuickSort(centroids, i, right, asc);
            }
        }
        public static void DeIsotopeCentroids(this MassCentroidCollection centroids, short maxCharge)
        {
            // A partner peak must reach this fraction of the heavier peak's intensity; intensityI
            // / (1 / 0.5) equals intensityI * 0.5.
            double maxIntensityRatio = 0.5;
            // Descending order makes every j >= i a peak at the same or a lower position, so
            // centroid i is always the heavier member of a candidate pair.
            Sort(centroids, false);

            // With a zero threshold, the position check only requires a positive m/z.
            double mOverZThreshold = 0;
            for (int i = 0; i < centroids.Count; i++)
            {
                // The intensity is cached because centroid i may be zeroed on a match. Later j
                // candidates are still compared against its original value.
                var intensityI = centroids[i].Intensity;
                for (int j = i; j < centroids.Count; j++)
                {
                    // Charges are tried from maxCharge down to 1 without a break, so when several
                    // fit, the lowest matching charge is the one left assigned. Example: if i has
                    // intensity 1000, a j of 600 clears the 500 floor; if the gap is within 0.025
                    // of Neutron/2, i is zeroed and both peaks get charge 2.
                    for (short c = maxCharge; c > 0; c--)
                    {
                        if (Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / c) <= tolerance && centroids[j].Intensity >= intensityI / (1 / maxIntensityRatio) && centroids[i].Position > mOverZThreshold)
                        {
                            centroids[i].Intensity = 0;
                            centroids[i].Charge = c;
                            centroids[j].Charge = c;
                        }
                    }

                    // Scanning stops once j lies more than 2 below centroid i, because positions
                    // only fall as j grows.
                    if (centroids[i].Position - centroids[j].Position > 2)
                    {
                        break;
                    }
                }
            }
            // Remove isotope peaks from the centroids.
            centroids.RemoveAll(entry => entry.Intensity == 0);
            if (centroids.Count > 0) // Shouldn't happen, but it doesn't hurt either.
            {
                // Restores ascending order after the descending working order. RemoveAll above
                // also drops any centroid whose intensity was zero on input.
                Sort(centroids, true);
            }
        }
        /// <summary>
        /// Splits centroids with intensity above 10000 into two ascending collections. c12Centroids
        /// keeps peaks never matched as the heavier member of a pair, and c13Centroids keeps peaks
        /// never matched as the lighter member. An unpaired peak lands in both, and the input
        /// collection is not changed.
        /// </summary>
        public static void DeisotopeSpectrum(
            MassCentroidCollection massCentroids,
            out MassCentroidCollection c12Centroids,
            out MassCentroidCollection c13Centroids,
            int maxCharge = 6,
            double tolerance = 0.005)
        {

            MassCentroid[] centroids = massCentroids
                            .Where(q => q.Intensity > 10000)
                            .OrderByDescending(q => q.Position)
                            .ToArray();

            // Flags start true and are only ever cleared, so a peak is excluded as soon as any
            // pair involves it.
            bool[] isC12 = Enumerable.Repeat(true, centroids.Length).ToArray();
            List<bool> isC13 = Enumerable.Repeat(true, centroids.Length).ToList();

            double mOverZThreshold = 0;

            for (var i = 0; i < centroids.Length; i++)
            {
                // Peaks are in descending order, so j walks to lower positions and stops once the
                // gap reaches 1.1.
                for (var j = i + 1; j < centroids.Length && centroids[i].Position - centroids[j].Position < ( 1.1 ); j++)
                {
                    double minIntensity = centroids[i].Intensity / 2;
                    // A centroid that already carries a charge is tested only with that charge.
                    if (centroids[i].Charge > 0)
                    {
                        if (centroids[j].Intensity > minIntensity && centroids[i].Position > mOverZThreshold && Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / centroids[i].Charge) <= tolerance)
                        {
                            isC12[i] = false;
                            isC13[j] = false;
                        }
                    }
                    else
                    {
                        // With no known charge, charges 1 to maxCharge are tried and the first fit
                        // ends the search. Example: a gap within 0.005 of Neutron/3, with the j
                        // intensity above half of i's, clears isC12[i] and isC13[j].
                        for (short c = 1; c <= maxCharge; c++)
                        {
                            if (centroids[j].Intensity > minIntensity && centroids[i].Position > mOverZThreshold && Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / c) <= tolerance)
                            {
                                isC12[i] = false;
                                isC13[j] = false;
                                break;
                            }
                        }
                    }
                }
            }

            // Maps each flag to its index and keeps the indices whose flag is still true. The
            // selected centroids are then reordered ascending by Position.
            var c12Indices = isC12.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h);
            c12Centroids = new MassCentroidCollection(c12Indices.Select(index => centroids[index]).OrderBy(q => q.Position));

            var c13Indices = isC13.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h).ToList();
            c13Centroids = new MassCentroidCollection(c13Indices.Select(index => centroids[index]).OrderBy(q => q.Position));
        }
        /// <summary>
        /// Uses the same pairing rule as DeisotopeSpectrum, but it keeps every centroid with
        /// positive intensity, allows gaps under 2, and runs the outer loop over i with
        /// Parallel.For.
        /// </summary>
        public static void DeisotopeSpectrumOriginal(
            MassCentroidCollection massCentroids,
            out MassCentroidCollection c12Centroids,
            out MassCentroidCollection c13Centroids,
            int maxCharge = 6,
            double tolerance = 0.005)
        {
            List<MassCentroid> centroids = massCentroids
                            .Where(q => q.Intensity > 0)
                            .OrderByDescending(q => q.Position)
                            .ToList();

            List<bool> isC12 = Enumerable.Repeat(true, centroids.Count).ToList();
            List<bool> isC13 = Enumerable.Repeat(true, centroids.Count).ToList();

            double mOverZThreshold = 0;

            System.Threading.Tasks.Parallel.For(0, centroids.Count, i =>
            {
                for (int j = i + 1; j < centroids.Count && centroids[i].Position - centroids[j].Position < 2; j++)
                {
                    if (centroids[i].Charge > 0)
                    {
                        if (Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / centroids[i].Charge) <= tolerance &&
                            centroids[j].Intensity > centroids[i].Intensity / 2 &&
                            centroids[i].Position > mOverZThreshold)
                        {
                            isC12[i] = false;
                            isC13[j] = false;
                        }
                    }
                    else
                    {
                        // All charges are tried without a break. Any fit clears the same two
                        // flags, so trying further charges does not change the result.
                        for (short c = (short)maxCharge; c > 0; c--)
                        {
                            if (Math.Abs(centroids[i].Position - centroids[j].Position - FileTypes.Static.Neutron / c) <= tolerance &&
                                centroids[j].Intensity > centroids[i].Intensity / 2 &&
                                centroids[i].Position > mOverZThreshold)
                            {
                                isC12[i] = false;
                                isC13[j] = false;
                            }
                        }
                    }
                }
            });


            // The returned collections are new and ordered ascending by Position, as in
            // DeisotopeSpectrum.
            var c12Indices = isC12.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h);
            c12Centroids = new MassCentroidCollection(c12Indices.Select(index => centroids[index]).OrderBy(q => q.Position));

            var c13Indices = isC13.Select((v, h) => new { v, h }).Where(x => x.v).Select(x => x.h);
            c13Centroids = new MassCentroidCollection(c13Indices.Select(index => centroids[index]).OrderBy(q => q.Position));
        }


        /// <summary>
        /// Assigns each centroid the charge from 7 down to 1 that neighbouring isotope peaks
        /// support best. maxCharge is not read and no peak is removed.
        /// </summary>
        public static void DeIsotopeCentroidsSyvilin(this MassCentroidCollection centroids, short maxCharge)
        {
            for (var j = 0; j < centroids.Count; j++)
            {
                var refCentroid = centroids[j];
                var refPos = refCentroid.Position;
                var refIntensity = refCentroid.Intensity;
                var refSignCharge = refCentroid.Charge;

                // score starts at 1 and the comparison below is >=, so the first charge tried
                // always replaces the initial -1 and z ends between 1 and 7.
                var score = 1; // (in theory must be at least 2)
                short z = -1;
                // The matching window is plus or minus CalculatePpm(expPos, 5) around each
                // expected position.
                double ppmTol = 5;

                //check for plausible higher isotope peaks within +-%ppmTol
                for (short q = 7; q >= 1; q--)
                {
                    var tmpScore = 1; // (in theory must be at least 2)

                    // Counts consecutive higher isotopes at refPos + i*Neutron/q for i = 1..8 and
                    // stops at the first one missing. A hit must also exceed 20% of the reference
                    // intensity.
                    for (int i = 1; i < 9; i++)
                    {
                        var expPos = refPos + i * FileTypes.Static.Neutron / q;
                        var isoPeak = centroids.FindClosestPeak(expPos);

                        if ((isoPeak.Position >= expPos - FileTypes.Static.CalculatePpm(expPos, ppmTol)) && (isoPeak.Position <= expPos + FileTypes.Static.CalculatePpm(expPos, ppmTol)) && isoPeak.Intensity > .2 * refIntensity)
                        {
                            tmpScore++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    //additionally check lower isotope peak
                    for (int i = -1; i > -3; i--)
                    {
                        // Then up to two lower isotopes are checked at refPos - Neutron/q and
                        // refPos - 2*Neutron/q, with the same window and intensity rule.
                        var expPos = refPos + i * FileTypes.Static.Neutron / q;
                        var isoPeak = centroids.FindClosestPeak(expPos);

                        if ((isoPeak.Position >= expPos - FileTypes.Static.CalculatePpm(expPos, ppmTol)) && (isoPeak.Position <= expPos + FileTypes.Static.CalculatePpm(expPos, ppmTol)) && isoPeak.Intensity > .2 * refIntensity)
                        {
                            tmpScore++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Because q descends and ties pass the >= test, a tie goes to the lower
                    // charge. Example: if q=2 and q=1 each reach tmpScore 2, z ends as 1.
                    if (tmpScore >= score)
                    {
                        score = tmpScore;
                        z = q;
                    }
                }

                // The charge is written back inside the loop, so every call replaces each
                // centroid's Charge.
                refCentroid.Charge = z;
            }
        }
    }
}
