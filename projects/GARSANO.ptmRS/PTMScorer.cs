/*
 * Scores where the scored modifications of one peptide-spectrum match most likely sit. Score
 * enumerates every placement of those modifications and gives up once the isoform cap is passed.
 * It builds each placement's theoretical fragment m/z list once. Then, for each peak depth from 1
 * to the maximum, it keeps the most intense peaks per 100 m/z window, counts matched ions and
 * turns each count into a -10 log10 binomial score. The depth whose scores separate the two best
 * isoforms most is kept, and its scores are normalised into isoform probabilities. Ion types per
 * activation type come from built-in defaults that configuration elements can replace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GARSANO.ptmRS
{
    /// <summary>
    /// Scores the isoforms of one PSM: all placements of the scored modifications (up to a cap), their fragment ions for
    /// the activation type, the spectrum's top peaks per 100 m/z window at each peak depth, a cumulative binomial score
    /// per isoform, isoform probabilities normalised over the group and site probabilities.
    /// </summary>
    public class PTMScorer
    {
        /// <summary>
        /// Monoisotopic masses in daltons; MassWindow is the m/z width of the windows used both for
        /// peak picking and for the random match probability.
        /// </summary>
        public const double Proton = 1.00727646688;
        public const double Hydrogen = 1.00782503207;
        public const double Water = 18.0105646863;
        public const double Ammonia = 17.0265491015;
        public const double MassWindow = 100.0;

        /// <summary>Fragment ion types (b, y, c, zPrime, zRadical) per activation type: all ions and neutral loss ions.</summary>
        public class FragmentIonComposition
        {
            public string[] Ions;
            public string[] NeutralLossIons;
        }

        /// <summary>
        /// Filled once in the constructor; CID is always a key because the defaults contain it and
        /// configuration only replaces entries, so the fallback in GetFragmentIons always finds it.
        /// </summary>
        private readonly Dictionary<SpectrumType, FragmentIonComposition> compositions;
        private readonly ModificationManagement modifications;
        /// <summary>
        /// No turns neutral loss ions off, Yes forces them for b and y, and any other value uses
        /// the activation type's own neutral loss list; ETD spectra never get them.
        /// </summary>
        private readonly ThreeStateEnum scoreNLPeaks;
        private readonly double tolerance;
        private readonly int maximalPeakDepth;
        private readonly int maximalIsoforms;

        public PTMScorer(XDocument configuration, ModificationManagement modifications, ThreeStateEnum scoreNLPeaks, double tolerance, int maximalPeakDepth, int maximalIsoforms)
        {
            this.compositions = ReadFragmentIonCompositions(configuration);
            this.modifications = modifications;
            this.scoreNLPeaks = scoreNLPeaks;
            this.tolerance = tolerance;
            // At least 1 so the depth loop in Score runs at least once and bestScores is set.
            this.maximalPeakDepth = Math.Max(1, maximalPeakDepth);
            // 0 or less means no cap on the number of isoforms.
            this.maximalIsoforms = maximalIsoforms;
        }

        #region isoforms

        /// <summary>
        /// All placements of the sequence's scored modifications on residues that are targets of them and carry no other
        /// modification; each isoform is the residue modification array (index 0 = first residue). Null when there are
        /// more than maximalIsoforms (0 = no limit).
        /// </summary>
        public static List<AminoAcidModification[]> EnumerateIsoforms(AminoAcidSequence sequence, ModificationManagement modifications, int maximalIsoforms)
        {
            List<AminoAcid> residues = sequence.AminoAcids;
            AminoAcidModification[] fixedSites = new AminoAcidModification[residues.Count];
            List<AminoAcidModification> toPlace = new List<AminoAcidModification>();
            // Scored modifications are collected to be moved around; every other modification
            // stays where it is and blocks its residue for placements.
            for (int i = 0; i < residues.Count; i++)
            {
                AminoAcidModification modification = residues[i].Modification;
                if (modification == null)
                    continue;
                if (modifications.IsScored(modification))
                    toPlace.Add(modification);
                else
                    fixedSites[i] = modification;
            }

            // one entry per scored modification (by id): how many to place and where they may go
            var kinds = toPlace.GroupBy(w => w.ID).Select(g =>
            {
                // One entry per modification ID; its number of copies and its candidate residues
                // decide how many placements exist.
                AminoAcidModification scored = modifications.GetScored(g.First());
                // A residue is a candidate when no fixed modification sits there and it is a
                // target of the scored definition or of any instance in the group, or already
                // carries this modification; e.g. one scored modification on S of SAT, targeting S
                // and T, gives candidates {0, 2} and so two isoforms.
                List<int> candidates = Enumerable.Range(0, residues.Count)
                    .Where(i => fixedSites[i] == null && (scored.IsTarget(residues[i].OneLetterCode) || g.Any(m => m.IsTarget(residues[i].OneLetterCode))
                                                          || (residues[i].Modification != null && residues[i].Modification.ID == g.Key)))
                    .ToList();
                return new { Modification = g.First(), Count = g.Count(), Candidates = candidates };
            }).ToList();

            List<AminoAcidModification[]> result = new List<AminoAcidModification[]>();
            // Working array shared by all recursion levels; it starts with the fixed modifications
            // and is restored after each placement.
            AminoAcidModification[] current = (AminoAcidModification[])fixedSites.Clone();
            bool overflow = false;

            // Declared before assignment so the lambda can call itself.
            Action<int> placeKind = null;
            placeKind = kindIndex =>
            {
                if (overflow)
                    return;
                if (kindIndex == kinds.Count)
                {
                    // The cap check runs when an isoform is complete, before it is added, so
                    // finding isoform number maximalIsoforms + 1 sets overflow and the whole call
                    // returns null rather than a truncated list.
                    if (maximalIsoforms > 0 && result.Count >= maximalIsoforms)
                    {
                        overflow = true;
                        return;
                    }
                    // Cloned because current keeps changing during backtracking.
                    result.Add((AminoAcidModification[])current.Clone());
                    return;
                }
                var kind = kinds[kindIndex];
                // Residues taken by earlier kinds are excluded; if fewer free residues remain than
                // copies to place, Combinations yields nothing and this branch adds no isoform, so
                // the result can be an empty list.
                List<int> free = kind.Candidates.Where(i => current[i] == null).ToList();
                foreach (int[] combination in Combinations(free.Count, kind.Count))
                {
                    foreach (int c in combination)
                        current[free[c]] = kind.Modification;
                    placeKind(kindIndex + 1);
                    foreach (int c in combination)
                        current[free[c]] = null;
                    // Stops the combination loop as soon as any deeper level has hit the cap.
                    if (overflow)
                        return;
                }
            };
            placeKind(0);
            return overflow ? null : result;
        }

        /// <summary>All sorted k-subsets of 0..n-1 in lexicographic order.</summary>
        public static IEnumerable<int[]> Combinations(int n, int k)
        {
            // k = 0 yields a single empty array; k greater than n or negative yields nothing.
            if (k > n || k < 0)
                yield break;
            int[] current = Enumerable.Range(0, k).ToArray();
            while (true)
            {
                // Cloned because current is changed in place for the next combination.
                yield return (int[])current.Clone();
                // Finds the rightmost index that can still grow, where index i can be at most n -
                // k + i; for n = 4, k = 2 the order is {0,1}, {0,2}, {0,3}, {1,2}, {1,3}, {2,3}.
                int i = k - 1;
                while (i >= 0 && current[i] == n - k + i)
                    i--;
                if (i < 0)
                    yield break;
                current[i]++;
                // Resets every following index to the smallest increasing values after the
                // incremented one.
                for (int j = i + 1; j < k; j++)
                    current[j] = current[j - 1] + 1;
            }
        }

        #endregion

        #region fragments and peaks

        /// <summary>Theoretical fragment m/z values of one isoform (charges 1 .. precursor charge - 1, at least 1).</summary>
        public List<double> GetFragmentIons(AminoAcidSequence sequence, AminoAcidModification[] sites, SpectrumType spectrumType, int precursorCharge)
        {
            FragmentIonComposition composition;
            // Activation types without their own entry are scored with the CID ion types.
            if (!compositions.TryGetValue(spectrumType, out composition))
                composition = compositions[SpectrumType.CID];
            string[] neutralLossIons = spectrumType == SpectrumType.ETD || scoreNLPeaks == ThreeStateEnum.No
                ? new string[0]
                : scoreNLPeaks == ThreeStateEnum.Yes ? new[] { "b", "y" } : composition.NeutralLossIons;

            int length = sequence.AminoAcids.Count;
            double[] residueMasses = new double[length];
            double[] losses = new double[length];
            for (int i = 0; i < length; i++)
            {
                // Mass of each residue including the modification placed on it in this isoform;
                // sites must be as long as the residue list.
                residueMasses[i] = sequence.AminoAcids[i].MonoisotopicMass + (sites[i] != null ? sites[i].MassDelta : 0);
                if (sites[i] != null)
                {
                    // Only the largest neutral loss of a residue is kept, and losses are read from
                    // the isoform's sites, so moving a modification also moves its loss.
                    List<AminoAcidModification.NeutralLoss> siteLosses = sites[i].NeutralLosses(sequence.AminoAcids[i].OneLetterCode);
                    if (siteLosses.Count > 0)
                        losses[i] = siteLosses.Max(w => w.DeltaMass);
                }
            }

            int maxCharge = Math.Max(1, precursorCharge - 1);
            List<double> ions = new List<double>();
            // The prefix includes the N-terminal modification; the C-terminal one enters through
            // total and so ends up in every suffix.
            double prefix = sequence.NTerminus.MassDelta;
            double prefixLoss = 0;
            double total = residueMasses.Sum() + sequence.NTerminus.MassDelta + sequence.CTerminus.MassDelta;
            double totalLoss = losses.Max();
            // One cleavage between residue i and i + 1, so a peptide of length L gives L - 1
            // cleavages; e.g. for GA the single cleavage gives b1 = 57.021464 + Proton ≈ 58.02874
            // and y1 = 71.037114 + Water + Proton ≈ 90.05496.
            for (int i = 0; i < length - 1; i++)
            {
                prefix += residueMasses[i];
                // A fragment can lose a neutral when any residue in it has one, and the largest
                // loss seen in the prefix is used.
                prefixLoss = Math.Max(prefixLoss, losses[i]);
                double suffix = total - prefix;
                double suffixLoss = 0;
                // The suffix loss is rescanned over residues i + 1 to the end for each cleavage.
                for (int j = i + 1; j < length; j++)
                    suffixLoss = Math.Max(suffixLoss, losses[j]);

                // singly charged neutral masses + proton
                double b = prefix + Proton;
                double y = suffix + Water + Proton;
                AddIon(ions, composition.Ions, neutralLossIons, "b", b, prefixLoss, maxCharge);
                AddIon(ions, composition.Ions, neutralLossIons, "y", y, suffixLoss, maxCharge);
                // c, z-radical and z-prime are derived from b and y by ammonia and hydrogen
                // shifts; AddIon keeps only the types listed for the activation type.
                AddIon(ions, composition.Ions, neutralLossIons, "c", b + Ammonia, prefixLoss, maxCharge);
                AddIon(ions, composition.Ions, neutralLossIons, "zRadical", y - Ammonia + Hydrogen, suffixLoss, maxCharge);
                AddIon(ions, composition.Ions, neutralLossIons, "zPrime", y - Ammonia + 2 * Hydrogen, suffixLoss, maxCharge);
            }
            ions.Sort();
            return ions;
        }

        private static void AddIon(List<double> ions, string[] types, string[] neutralLossTypes, string type, double singlyCharged, double loss, int maxCharge)
        {
            // Type names are matched case-insensitively, so configuration may write B or zprime.
            bool main = types.Contains(type, StringComparer.OrdinalIgnoreCase);
            // The loss ion is added only when the fragment has a loss and its type is in the
            // neutral loss list.
            bool withLoss = loss > 0 && neutralLossTypes.Contains(type, StringComparer.OrdinalIgnoreCase);
            for (int z = 1; z <= maxCharge; z++)
            {
                if (main)
                    ions.Add((singlyCharged + (z - 1) * Proton) / z);
                if (withLoss)
                    ions.Add((singlyCharged - loss + (z - 1) * Proton) / z);
            }
        }

        /// <summary>The peakDepth most intense peaks of each 100 m/z window, sorted by m/z.</summary>
        public static double[] GetTopPeaks(Peak[] peaks, int peakDepth)
        {
            // The window index is floor(m/z / 100), so 250.3 falls into window 2; each window
            // keeps at most peakDepth peaks by descending intensity, and the m/z values are sorted
            // ascending because CountMatches binary searches them.
            return peaks.GroupBy(w => (int)Math.Floor(w.MZ / MassWindow))
                        .SelectMany(g => g.OrderByDescending(w => w.Intensity).Take(peakDepth))
                        .Select(w => w.MZ)
                        .OrderBy(w => w)
                        .ToArray();
        }

        /// <summary>Number of theoretical ions that lie within the tolerance of a peak.</summary>
        public static int CountMatches(List<double> ions, double[] sortedPeaks, double tolerance)
        {
            int matched = 0;
            foreach (double ion in ions)
            {
                // Finds the first peak at or above ion - tolerance (the complement of a negative
                // result is the insertion point); the ion matches when that peak is not above ion
                // + tolerance, e.g. peaks {100.0, 200.0}, ion 200.3 and tolerance 0.5 give lower
                // bound 199.8, which lands on 200.0 ≤ 200.8.
                int index = Array.BinarySearch(sortedPeaks, ion - tolerance);
                if (index < 0)
                    index = ~index;
                if (index < sortedPeaks.Length && sortedPeaks[index] <= ion + tolerance)
                    matched++;
            }
            // Each ion counts at most once while one peak can match several ions, so the count
            // never exceeds ions.Count.
            return matched;
        }

        #endregion

        #region binomial

        /// <summary>P(X >= k) for X ~ Binomial(n, p).</summary>
        public static double CumulativeBinomial(int n, int k, double p)
        {
            return Math.Min(1.0, Math.Pow(10.0, Log10CumulativeBinomial(n, k, p)));
        }

        /// <summary>log10 P(X >= k) for X ~ Binomial(n, p), summed in log space so that tiny tails do not underflow.</summary>
        public static double Log10CumulativeBinomial(int n, int k, double p)
        {
            // k ≤ 0 is certain (log 0); k > n or p ≤ 0 is impossible (negative infinity, which
            // BinomialScore turns into positive infinity); p ≥ 1 makes any k up to n certain.
            if (k <= 0)
                return 0.0;
            if (k > n || p <= 0)
                return double.NegativeInfinity;
            if (p >= 1)
                return 0.0;
            double logP = Math.Log10(p), logQ = Math.Log10(1 - p);
            // One log term per i from k to n: log10 C(n,i) + i log10 p + (n - i) log10(1 - p).
            double[] terms = new double[n - k + 1];
            for (int i = k; i <= n; i++)
                terms[i - k] = Log10BinomialCoefficient(n, i) + i * logP + (n - i) * logQ;
            // Factoring out the largest term keeps each 10^(t - max) in (0, 1], so the sum neither
            // underflows nor overflows, and the minimum with 0 removes rounding above probability
            // 1; e.g. n = 2, k = 1, p = 0.5 gives terms log10 0.5 and log10 0.25, which sum to
            // log10 0.75.
            double max = terms.Max();
            return Math.Min(0.0, max + Math.Log10(terms.Sum(t => Math.Pow(10.0, t - max))));
        }

        /// <summary>-10 log10 of the probability to match k of n ions by chance (p per ion at this peak depth).</summary>
        public static double BinomialScore(int n, int k, double p)
        {
            // e.g. n = 2, k = 1, p = 0.5 gives -10 log10 0.75 ≈ 1.25; more matches give higher
            // scores.
            return -10.0 * Log10CumulativeBinomial(n, k, p);
        }

        /// <summary>Chance of a random match of one ion at a peak depth: depth peaks of width 2*tolerance per 100 m/z.</summary>
        public static double MatchProbability(int peakDepth, double tolerance)
        {
            // e.g. depth 4 and tolerance 0.5 give 4 × 1.0 / 100 = 0.04; capped at 1 for wide
            // tolerances or deep depths.
            return Math.Min(1.0, peakDepth * 2.0 * tolerance / MassWindow);
        }

        // log10 C(n,k) as a sum over the shorter half of the product (as the search engine's binomial score forms C(n,k))
        private static double Log10BinomialCoefficient(int n, int k)
        {
            // Uses C(n,k) = C(n,n-k) so the loop runs over at most n/2 factors; e.g. C(5,3)
            // becomes C(5,2) = (4/1)(5/2) = 10.
            if (k > n / 2)
                k = n - k;
            double retVal = 0;
            for (int j = 1; j <= k; j++)
                retVal += Math.Log10((n - k + j) / (double)j);
            return retVal;
        }

        /// <summary>Isoform probabilities from scores S = -10 log10 P: p_i = (1/P_i) / sum_j (1/P_j).</summary>
        public static double[] NormaliseProbabilities(double[] scores)
        {
            if (scores.Length == 0)
                return new double[0];
            // The weights 10^((S - max) / 10) equal P_best / P_i, so the best isoform gets weight
            // 1 and no weight overflows; e.g. scores 30 and 20 give weights 1 and 0.1 and
            // probabilities ≈ 0.909 and 0.091, while equal scores get equal probabilities.
            double max = scores.Max();
            double[] weights = scores.Select(s => Math.Pow(10.0, (s - max) / 10.0)).ToArray();
            double sum = weights.Sum();
            return weights.Select(w => w / sum).ToArray();
        }

        #endregion

        #region scoring

        /// <summary>Scores one isoform group; the isoform order decides between equal scores (shuffled with a random generator when given).</summary>
        public PTMResultClass.IsoformGroup Score(SpectraPackageItem item, Random random)
        {
            // Items without a PSM are returned with the values they already carry.
            if (item.PSM == null)
                return PTMResultClass.IsoformGroup.NotScored(item.PeptideIDs, item.Weight, item.Reason, item.Score, item.Probability);

            PeptideSpectrumMatch psm = item.PSM;
            List<AminoAcidModification[]> isoforms = EnumerateIsoforms(psm.Sequence, modifications, maximalIsoforms);
            // With too many isoforms the group is reported unscored, with score and probability
            // -1.
            if (isoforms == null)
                return PTMResultClass.IsoformGroup.NotScored(item.PeptideIDs, item.Weight, PTMResultClass.TooManyIsoforms, -1, -1);

            if (random != null)
            {
                // Fisher–Yates shuffle, so every order is equally likely for a uniform generator;
                // without a generator the enumeration order is kept.
                for (int i = isoforms.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    AminoAcidModification[] swap = isoforms[i];
                    isoforms[i] = isoforms[j];
                    isoforms[j] = swap;
                }
            }

            // Fragment lists depend only on the isoform, so they are built once and reused at
            // every depth.
            List<List<double>> ions = isoforms.Select(w => GetFragmentIons(psm.Sequence, w, psm.SpectrumType, psm.Charge)).ToList();

            // peak depth: the one that separates the two best isoforms most (for one isoform: its best score)
            double[] bestScores = null;
            int bestDepth = 1;
            double bestSeparation = double.NegativeInfinity;
            // Each depth re-picks the peaks and re-scores all isoforms.
            for (int depth = 1; depth <= maximalPeakDepth; depth++)
            {
                double[] topPeaks = GetTopPeaks(psm.Peaks, depth);
                double p = MatchProbability(depth, tolerance);
                double[] scores = ions.Select(w => BinomialScore(w.Count, CountMatches(w, topPeaks, tolerance), p)).ToArray();
                double[] ordered = scores.OrderByDescending(w => w).ToArray();
                // Strict > keeps the lowest depth when two depths separate equally well.
                double separation = ordered.Length > 1 ? ordered[0] - ordered[1] : ordered[0];
                if (separation > bestSeparation)
                {
                    bestSeparation = separation;
                    bestScores = scores;
                    bestDepth = depth;
                }
            }

            // Probabilities and the reported depth come from the chosen depth only.
            double[] probabilities = NormaliseProbabilities(bestScores);
            List<PTMResultClass.Isoform> results = new List<PTMResultClass.Isoform>(isoforms.Count);
            for (int i = 0; i < isoforms.Count; i++)
                results.Add(new PTMResultClass.Isoform(isoforms[i], bestScores[i], probabilities[i]));

            return new PTMResultClass.IsoformGroup(psm, item.Weight, item.ModificationMaps, results, bestDepth, modifications);
        }

        #endregion

        private static Dictionary<SpectrumType, FragmentIonComposition> ReadFragmentIonCompositions(XDocument configuration)
        {
            // Defaults per activation type; a configuration entry replaces both lists of its type.
            Dictionary<SpectrumType, FragmentIonComposition> result = new Dictionary<SpectrumType, FragmentIonComposition>
            {
                { SpectrumType.CID, new FragmentIonComposition { Ions = new[] { "b", "y" }, NeutralLossIons = new string[0] } },
                { SpectrumType.HCD, new FragmentIonComposition { Ions = new[] { "b", "y" }, NeutralLossIons = new[] { "b", "y" } } },
                { SpectrumType.ETHCD, new FragmentIonComposition { Ions = new[] { "b", "y", "c", "zPrime", "zRadical" }, NeutralLossIons = new[] { "b", "y" } } },
                { SpectrumType.ETD, new FragmentIonComposition { Ions = new[] { "c", "zPrime", "zRadical" }, NeutralLossIons = new string[0] } }
            };
            // Without a configuration or a root element the defaults are used.
            if (configuration == null || configuration.Root == null)
                return result;
            // Reads the elements under the root's FragmentIonCompositionPreference children;
            // ActivationType is parsed case-insensitively, unknown values are skipped, and a later
            // element for the same type overwrites an earlier one.
            foreach (XElement element in configuration.Root.Elements("FragmentIonCompositionPreference").Elements("FragmentIonComposition"))
            {
                SpectrumType type;
                if (!Enum.TryParse((string)element.Attribute("ActivationType"), true, out type))
                    continue;
                result[type] = new FragmentIonComposition
                {
                    Ions = SplitList((string)element.Attribute("FragmentIonComposition")),
                    NeutralLossIons = SplitList((string)element.Attribute("NeutralLossFragmentIonComposition"))
                };
            }
            return result;
        }

        private static string[] SplitList(string value)
        {
            // Comma-separated, each entry trimmed and empty entries dropped; null gives an empty
            // array.
            return (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).ToArray();
        }
    }
}
