/*
 * Scores how well a peptide's theoretical fragment ions explain a spectrum's picked peaks. The
 * score is a binomial tail probability, scaled by how much of the possible intensity the matched
 * peaks carry. CalculateScore first has GetNumberOfMatchedIons walk the sorted peaks against the
 * peptide's ions, then against the neutral-loss masses of the matched ions. That walk counts
 * matches, sums their intensity and records ppm errors. CalculateCoveredMassArea then turns the
 * peptide's ion tolerance intervals into a per-peak match probability.
 * CalculateBinomialCoefficient supplies the binomial terms.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MSAmanda.Utils;

namespace MSAmanda.Core
{
    public class IntensityRelatedBinomScore
    {
        /// <summary>
        /// Its Peaks dictionary is keyed by ChemicalUtils.CalculateIndex of a mass and is read only
        /// to sum the intensity of matched peaks.
        /// </summary>
        public Spectrum CurrentSpectrum
        {
            get;
            set;
        }

        /// <summary>
        /// Must be sorted ascending: the match walk relies on it, and its first and last entries
        /// bound the mass range used for the covered area.
        /// </summary>
        public List<double> PickedPeaks
        {
            get;
            set;
        }

        /// <summary>
        /// Denominator of the intensity ratio applied to the binomial score.
        /// </summary>
        public double PossibleReachableIntensity
        {
            get;
            set;
        }

        public Tolerance MassToleranceMS2
        {
            get;
            set;
        }

        /// <summary>
        /// Divides the covered mass area to give the chance that one peak matches at random.
        /// </summary>
        public double MassWindow
        {
            get;
            set;
        }

        public Peptide Peptide
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the score paired with the peptide and the ppm errors of its primary-ion matches.
        /// Every early exit returns 1.0 with an empty error list.
        /// </summary>
        public KeyValuePair<double, KeyValuePair<Peptide, List<double>>> CalculateScore()
        {
            if (Peptide.Ions == null)
            {
                return new KeyValuePair<double, KeyValuePair<Peptide, List<double>>>(1.0, new KeyValuePair<Peptide, List<double>>(Peptide, new List<double>()));
            }

            double achievedIntensityTmp = 0;

            HashSet<double> uniqueIons = new HashSet<double>();

            // Filled by GetNumberOfMatchedIons with one ppm difference per primary-ion match, and
            // returned to the caller.
            List<double> massAcc = new List<double>();

            int matchedIons = GetNumberOfMatchedIons(uniqueIons, out achievedIntensityTmp, massAcc);

            double score = 0;

            if (matchedIons == 0)
            {
                score = 1.0;
            }
            else
            {
                //First step
                double massTolerance = (ChemicalUtils.CalculateUpperBound(Peptide.Mass, MassToleranceMS2) - ChemicalUtils.CalculateLowerBound(Peptide.Mass, MassToleranceMS2));

                double probability = -1;

                if (PickedPeaks.Count == 0)
                {
                    return new KeyValuePair<double, KeyValuePair<Peptide, List<double>>>(1.0, new KeyValuePair<Peptide, List<double>>(Peptide, new List<double>()));
                }

                // Epsilon is half the tolerance width computed at the peptide mass. The area range
                // runs from the first peak's lower bound to the last peak's upper bound.
                double areaPrec = CalculateCoveredMassArea(ChemicalUtils.CalculateLowerBound(PickedPeaks[0], MassToleranceMS2), ChemicalUtils.CalculateUpperBound(PickedPeaks[PickedPeaks.Count - 1], MassToleranceMS2), (massTolerance / 2.0));

                probability = areaPrec / MassWindow;

                // Stores the count of distinct matched ion masses, while the binomial below uses
                // the raw match count, which can be larger.
                Peptide.MatchedIons = (short)uniqueIons.Count;

                //Second step
                double nCk = 0;

                int n = PickedPeaks.Count;
                double q = (1 - probability);
                // Upper binomial tail P(X >= matchedIons) over n peaks. Example: n=3,
                // matchedIons=2, p=0.1 gives 3*0.01*0.9 + 1*0.001 = 0.028. If matchedIons exceeds
                // n the loop never runs and the score stays 0.
                for (int i = matchedIons; i <= n; i++)
                {
                    nCk = CalculateBinomialCoefficient(n, i);
                    score += (nCk) * (Math.Pow(probability, (double)i)) * (Math.Pow(q, (double)(n - i)));
                }
                // Multiplies by PossibleReachableIntensity / achievedIntensity, so matches
                // carrying half the possible intensity double the score (0.028 becomes 0.056).
                score *= (1.0 / (achievedIntensityTmp / PossibleReachableIntensity));
            }
            // Any result outside [0,1] is reported as 1.0.
            if (score < 0 || score > 1)
                score = 1.0;

            return new KeyValuePair<double, KeyValuePair<Peptide, List<double>>>(score, new KeyValuePair<Peptide, List<double>>(Peptide, massAcc));
        }

        /// <summary>
        /// Two-pointer merge over PickedPeaks and Peptide.Ions, then over the collected
        /// neutral-loss masses. Both sequences must be ascending for the pointer moves to be valid.
        /// Returns the total match count over both passes; intensity and unique masses come back
        /// through the parameters.
        /// </summary>
        private int GetNumberOfMatchedIons(HashSet<double> uniqueIons, out double achievedIntensity, List<double> ppmMassDiff)
        {
            List<double> pepNLIons = new List<double>();

            int j = 0;
            int i = 0;
            achievedIntensity = 0;
            int spectrumLength = PickedPeaks.Count;
            int numberOfMatchedIons = 0;

            // With no ions nothing is matched, which CalculateScore turns into a score of 1.0.
            if (Peptide.Ions.Count == 0)
            {
                return 0;
            }

            //First search...
            double actualPeak, lowerBound, upperBound;
            double actualPeptideIon;
            int peakIndex, ppmIndex;

            if (i < spectrumLength)
            {
                actualPeak = PickedPeaks[i];
                lowerBound = ChemicalUtils.CalculateLowerBound(actualPeak, MassToleranceMS2);
                upperBound = ChemicalUtils.CalculateUpperBound(actualPeak, MassToleranceMS2);
                actualPeptideIon = Peptide.Ions[j];

                int lengthIon = Peptide.Ions.Count;

                while (i < spectrumLength && j < lengthIon)
                {
                    // On a match only the peak pointer moves, so the same ion can also match the
                    // next peak if it falls in that peak's window.
                    if (actualPeptideIon >= lowerBound && actualPeptideIon <= upperBound)
                    {
                        uniqueIons.Add(actualPeptideIon);
                        ppmMassDiff.Add(ChemicalUtils.CalculateMassDiffInPPM(actualPeak, actualPeptideIon));
                        ppmIndex = ChemicalUtils.CalculateIndex(actualPeptideIon);

                        // Neutral-loss masses are looked up by the index of the matched ion and
                        // collected without duplicates for the second pass.
                        if (Peptide.NeutralLossIons.ContainsKey(ppmIndex))
                        {
                            foreach (double anNlMass in Peptide.NeutralLossIons[ppmIndex])
                            {
                                double anNlMassdbl = (double)anNlMass;
                                if (!pepNLIons.Contains(anNlMassdbl))
                                {
                                    pepNLIons.Add(anNlMassdbl);
                                }
                            }
                        }
                        numberOfMatchedIons++;
                        i++;

                        peakIndex = ChemicalUtils.CalculateIndex(actualPeak);
                        // Intensity is read from the full spectrum by the peak's index; peaks
                        // missing from the dictionary add nothing.
                        if (CurrentSpectrum.Peaks.ContainsKey(peakIndex))
                        {
                            achievedIntensity = achievedIntensity + CurrentSpectrum.Peaks[peakIndex];
                        }

                        if (i < spectrumLength)
                        {
                            actualPeak = PickedPeaks[i];
                            lowerBound = ChemicalUtils.CalculateLowerBound(actualPeak, MassToleranceMS2);
                            upperBound = ChemicalUtils.CalculateUpperBound(actualPeak, MassToleranceMS2);
                        }
                    }
                    else if (actualPeptideIon < lowerBound)
                    {
                        // The ion lies below this peak's window and, with ascending peaks, below
                        // all later windows, so the next ion is taken.
                        j++;
                        if (j < lengthIon)
                        {
                            actualPeptideIon = Peptide.Ions[j];
                        }
                    }
                    else if (actualPeptideIon > upperBound)
                    {
                        // The ion lies above this peak's window, so the next peak is taken.
                        i++;
                        if (i < spectrumLength)
                        {
                            actualPeak = PickedPeaks[i];
                            lowerBound = ChemicalUtils.CalculateLowerBound(actualPeak, MassToleranceMS2);
                            upperBound = ChemicalUtils.CalculateUpperBound(actualPeak, MassToleranceMS2);
                        }
                    }
                }
            }
            //Search in the NL ions
            pepNLIons.Sort();
            // The second pass repeats the same walk over the now sorted neutral-loss masses. It
            // adds to the count, intensity and unique masses but records no ppm errors.
            j = 0;
            i = 0;
            spectrumLength = PickedPeaks.Count;

            if (i < spectrumLength && pepNLIons.Count > 0)
            {
                actualPeak = PickedPeaks[i];
                lowerBound = ChemicalUtils.CalculateLowerBound(actualPeak, MassToleranceMS2);
                upperBound = ChemicalUtils.CalculateUpperBound(actualPeak, MassToleranceMS2);
                actualPeptideIon = pepNLIons[j];

                int lengthIon = pepNLIons.Count;

                while (i < spectrumLength && j < lengthIon)
                {
                    if (actualPeptideIon >= lowerBound && actualPeptideIon <= upperBound)
                    {

                        uniqueIons.Add(actualPeptideIon);
                        numberOfMatchedIons++;

                        peakIndex = ChemicalUtils.CalculateIndex(actualPeak);
                        if (CurrentSpectrum.Peaks.ContainsKey(peakIndex))
                        {
                            achievedIntensity = achievedIntensity + CurrentSpectrum.Peaks[peakIndex];
                        }
                        i++;

                        if (i < spectrumLength)
                        {
                            actualPeak = PickedPeaks[i];
                            lowerBound = ChemicalUtils.CalculateLowerBound(actualPeak, MassToleranceMS2);
                            upperBound = ChemicalUtils.CalculateUpperBound(actualPeak, MassToleranceMS2);
                        }
                    }
                    else if (actualPeptideIon < lowerBound)
                    {
                        j++;
                        if (j < lengthIon)
                        {
                            actualPeptideIon = pepNLIons[j];
                        }
                    }
                    else if (actualPeptideIon > upperBound)
                    {
                        i++;
                        if (i < spectrumLength)
                        {
                            actualPeak = PickedPeaks[i];
                            lowerBound = ChemicalUtils.CalculateLowerBound(actualPeak, MassToleranceMS2);
                            upperBound = ChemicalUtils.CalculateUpperBound(actualPeak, MassToleranceMS2);
                        }
                    }
                }
            }
            return numberOfMatchedIons;
        }

        /// <summary>
        /// Computes n choose k as a double, taking shortcuts for k = n, n-1 and 1. With k = 0 the
        /// loop is skipped and 1 is returned.
        /// </summary>
        private double CalculateBinomialCoefficient(int n, int k)
        {
            if (k == n)
            {
                return 1;
            }
            if (k == n - 1 || k == 1)
            {
                return n;
            }
            // Uses C(n,k) = C(n,n-k) so the loop runs at most n/2 times.
            if (k > n / 2)
            {
                k = n - k;
            }
            double retVal = 1;
            double ik = k;
            double dn = n;
            double j = 1;
            for (int i = 1; i <= k; i++)
            {
                // Multiplies (n-k+i)/i for i = 1..k. Example C(5,2): 4/1 = 4, then 4*5/2 = 10.
                retVal *= (dn - ik + j) / j;
                j++;
            }
            if (retVal < 0)
                retVal = 0;
            return retVal;
        }

        /// <summary>
        /// Starts from Peptide.FixedCoveredMassArea and adds the union length of the ion intervals
        /// [ion-epsilon, ion+epsilon] that fall inside [lowerBound, upperBound]. It leaves out the
        /// stretch from the first included ion's lower tolerance bound to the last included ion's
        /// upper tolerance bound. RemainingIons must be ascending for the overlap tracking and the
        /// early break.
        /// </summary>
        private double CalculateCoveredMassArea(double lowerBound, double upperBound, double epsilon)
        {
            double areaCovered = Peptide.FixedCoveredMassArea;

            double intervalLength = (epsilon * 2.0);

            // Right end of the last interval counted, so an overlapping interval only adds the
            // part beyond it. Example with epsilon 0.01: ions 100.000 and 100.015 add 0.02, then
            // 100.025-100.01 = 0.015.
            double junctureDone = 0;

            double lowerBoundFio = ChemicalUtils.CalculateLowerBound(Peptide.FirstIonIncludedInMassAreaCalculation, MassToleranceMS2);
            double upperBoundFio = ChemicalUtils.CalculateUpperBound(Peptide.FirstIonIncludedInMassAreaCalculation, MassToleranceMS2);

            double lowerBoundLio = ChemicalUtils.CalculateLowerBound(Peptide.LastIonIncludedInMassAreaCalculation, MassToleranceMS2);
            double upperBoundLio = ChemicalUtils.CalculateUpperBound(Peptide.LastIonIncludedInMassAreaCalculation, MassToleranceMS2);

            var remainingIons = Peptide.RemainingIons;
            int count = remainingIons.Count;

            for (int k = 0; k < count; k++)
            {
                double ion = remainingIons[k];

                double ionIntervalLB = ion - epsilon;
                double ionIntervalUB = ion + epsilon;

                // Interval lies fully inside the range. It counts only where it falls outside the
                // first-to-last ion stretch; intervals wholly inside that stretch match no branch
                // and add nothing.
                if (ionIntervalLB >= lowerBound && ionIntervalUB <= upperBound)
                {
                    if (ionIntervalUB < lowerBoundFio || ionIntervalLB > upperBoundLio)
                    {
                        if (ionIntervalLB > junctureDone)
                        {
                            areaCovered += intervalLength;
                        }
                        else
                        {
                            areaCovered += (ionIntervalUB - junctureDone);
                        }
                        junctureDone = ionIntervalUB;
                    }
                    else if (ionIntervalUB >= lowerBoundFio && ionIntervalLB <= lowerBoundFio)
                    {
                        // Interval straddles the start of the excluded stretch, so only the part
                        // below lowerBoundFio is added.
                        if (ionIntervalLB > junctureDone)
                        {
                            areaCovered += (lowerBoundFio - ionIntervalLB);
                        }
                        else
                        {
                            areaCovered += (lowerBoundFio - junctureDone);
                        }
                        junctureDone = ionIntervalUB;
                    }
                    else if (ionIntervalLB <= upperBoundLio && ionIntervalUB >= upperBoundLio)
                    {
                        // Interval straddles the end of the excluded stretch, so only the part
                        // above upperBoundLio is added.
                        if (upperBoundLio > junctureDone)
                        {
                            areaCovered += (ionIntervalUB - upperBoundLio);
                        }
                        else
                        {
                            areaCovered += (ionIntervalUB - junctureDone);
                        }
                        junctureDone = ionIntervalUB;
                    }
                }
                else if (ionIntervalLB < lowerBound && ionIntervalUB > lowerBound)
                {
                    // Interval crosses the range's lower edge, so only the part above lowerBound
                    // counts. Intervals wholly below the range add nothing.
                    areaCovered += (ionIntervalUB - lowerBound);
                    junctureDone = ionIntervalUB;
                }
                else if (ionIntervalUB > upperBound)
                {
                    // Interval crosses the upper edge, so only its part below upperBound counts.
                    // Once an interval starts at or past upperBound, later ascending ions are too,
                    // and the loop stops.
                    if (ionIntervalLB < upperBound)
                    {
                        areaCovered += (upperBound - ionIntervalLB);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return areaCovered;
        }
    }
}
