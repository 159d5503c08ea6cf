/*
 * Holds the scorer's output for each PSM and turns it into one column value per peptide id. An
 * IsoformGroup is built either from a scored PSM, whose constructor links every peptide id to the
 * isoform whose sites match its search-engine placement, or through NotScored with a reason and
 * fixed values. Site probabilities are sums of isoform probabilities over the isoforms that carry
 * a modification at a residue. The static get_ methods walk a list of groups and write one value
 * for each peptide id, so an id that occurs in several groups ends up with the value of the last
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GARSANO.ptmRS
{
    /// <summary>
    /// Results of the localisation and their columns per peptide id. Site strings have the form
    /// "S5(Phospho): 99.5; T7(Phospho): 0.5" (1-based residue positions, probabilities in percent).
    /// </summary>
    public class PTMResultClass
    {
        /// <summary>
        /// Reason text used for groups that are not scored.
        /// </summary>
        public const string TooManyIsoforms = "Too many isoforms";

        /// <summary>One placement of the scored modifications: modification per residue (index 0 = first residue).</summary>
        public class Isoform
        {
            /// <summary>
            /// Sites has one slot per residue; null means the residue carries nothing.
            /// </summary>
            public Isoform(AminoAcidModification[] sites, double score, double probability)
            {
                Sites = sites;
                Score = score;
                Probability = probability;
            }

            public AminoAcidModification[] Sites { get; private set; }
            /// <summary>Binomial score -10 log10 P at the group's peak depth.</summary>
            public double Score { get; private set; }
            /// <summary>Isoform probability (0..1), normalised over the group.</summary>
            public double Probability { get; private set; }
        }

        /// <summary>The isoforms of one PSM and the peptide ids (search engine isoforms) they stand for.</summary>
        public class IsoformGroup
        {
            /// <summary>
            /// Used only by NotScored, so groups without a PSM skip the constructor below; their
            /// SpectrumID stays 0 and Residues stays null.
            /// </summary>
            private IsoformGroup()
            {
            }

            public IsoformGroup(PeptideSpectrumMatch psm, double weight, List<SpectraPackageItem.ptmModificationPosition> modificationMaps,
                                List<Isoform> isoforms, int peakDepth, ModificationManagement modifications)
            {
                SpectrumID = psm.SpectrumID;
                Residues = psm.Sequence.UnmodifiedSequence;
                Weight = weight;
                Isoforms = isoforms;
                PeakDepth = peakDepth;
                // Score of the best-scoring isoform; 0 when there are none.
                PeptideScore = isoforms.Count > 0 ? isoforms.Max(w => w.Score) : 0;
                PeptideIDs = new List<int>();
                PeptideIsoforms = new Dictionary<int, Isoform>();
                foreach (SpectraPackageItem.ptmModificationPosition map in modificationMaps)
                {
                    PeptideIDs.Add(map.PeptideID);
                    // Map positions are 1-based residues; terminal positions outside 1..Length are
                    // dropped and the rest shifted to the 0-based Sites index. Phospho with id 21
                    // on residue 5 gives "4:21".
                    string key = Key(map.ModificationMap.Where(w => w.Item1 >= 1 && w.Item1 <= Residues.Length).Select(w => Tuple.Create(w.Item1 - 1, w.Item2)));
                    // The isoform key uses all non-null sites in position order, so Sites[4] with
                    // id 21 matches "4:21". A peptide id without a matching isoform gets no entry,
                    // and GetIsoformProbability then returns 0 for it.
                    Isoform own = isoforms.FirstOrDefault(w => Key(w.Sites.Select((m, i) => Tuple.Create(i, m)).Where(t => t.Item2 != null)) == key);
                    if (own != null)
                        PeptideIsoforms[map.PeptideID] = own;
                }
                // Distinct by ID, keeping the first instance; only modifications that actually
                // occur in some isoform and are scored are listed.
                ScoredModifications = isoforms.SelectMany(w => w.Sites).Where(w => w != null && modifications.IsScored(w))
                                              .GroupBy(w => w.ID).Select(g => g.First()).ToList();
            }

            /// <summary>A group that was not scored, with the reason and the values written for it.</summary>
            public static IsoformGroup NotScored(List<int> peptideIds, double weight, string reason, double score, double probability)
            {
                // The collections are empty rather than null, so the report methods can iterate
                // them without checks.
                return new IsoformGroup
                {
                    PeptideIDs = peptideIds,
                    Weight = weight,
                    Reason = reason,
                    PeptideScore = score,
                    NotScoredProbability = probability,
                    Isoforms = new List<Isoform>(),
                    PeptideIsoforms = new Dictionary<int, Isoform>(),
                    ScoredModifications = new List<AminoAcidModification>()
                };
            }

            public int SpectrumID { get; private set; }
            public string Residues { get; private set; }
            public List<int> PeptideIDs { get; private set; }
            public double Weight { get; private set; }
            /// <summary>Why the group was not scored; null when it was.</summary>
            public string Reason { get; private set; }
            public double PeptideScore { get; private set; }
            public int PeakDepth { get; private set; }
            public List<Isoform> Isoforms { get; private set; }
            /// <summary>The isoform of each peptide id (as the search engine placed its modifications).</summary>
            public Dictionary<int, Isoform> PeptideIsoforms { get; private set; }
            public List<AminoAcidModification> ScoredModifications { get; private set; }
            /// <summary>
            /// Read only when the group is not scored.
            /// </summary>
            private double NotScoredProbability;

            public bool IsScored
            {
                get { return Reason == null; }
            }

            public Isoform BestIsoform
            {
                // OrderByDescending is stable, so among equal probabilities the first in Isoforms
                // wins; null when there are no isoforms.
                get { return Isoforms.OrderByDescending(w => w.Probability).FirstOrDefault(); }
            }

            /// <summary>Probability of the isoform of this peptide id (0 when the peptide's placement is not among the isoforms).</summary>
            public double GetIsoformProbability(int peptideId)
            {
                if (!IsScored)
                    return NotScoredProbability;
                Isoform isoform;
                return PeptideIsoforms.TryGetValue(peptideId, out isoform) ? isoform.Probability : 0;
            }

            /// <summary>Site probabilities (0..1) of a modification by residue index: sum over the isoforms that carry it there.</summary>
            public SortedDictionary<int, double> GetSiteProbabilities(AminoAcidModification modification)
            {
                // Sorted by residue index, so site strings list positions in ascending order.
                SortedDictionary<int, double> result = new SortedDictionary<int, double>();
                foreach (Isoform isoform in Isoforms)
                {
                    for (int i = 0; i < isoform.Sites.Length; i++)
                    {
                        if (isoform.Sites[i] == null || isoform.Sites[i].ID != modification.ID)
                            continue;
                        double sum;
                        result.TryGetValue(i, out sum);
                        // For example isoforms with sites at 1 and 4 (p 0.6) and at 1 and 6 (p
                        // 0.4) give {1: 1.0, 4: 0.6, 6: 0.4}.
                        result[i] = sum + isoform.Probability;
                    }
                }
                return result;
            }

            public string SiteString(int index, AminoAcidModification modification, double probability)
            {
                // The index is 0-based and printed plus one: Residues "PEPSTK", index 3 and 0.995
                // give "S4(Phospho): 99.5" for a modification named Phospho.
                return string.Format(CultureInfo.InvariantCulture, "{0}{1}({2}): {3}", Residues[index], index + 1, modification.Name,
                                     (probability * 100).ToString("0.0", CultureInfo.InvariantCulture));
            }

            private static string Key(IEnumerable<Tuple<int, AminoAcidModification>> sites)
            {
                // Sorting by position makes the key independent of the order of the map or of
                // Sites.
                return string.Join(",", sites.OrderBy(w => w.Item1).Select(w => w.Item1 + ":" + w.Item2.ID));
            }
        }

        /// <summary>Binomial peptide score (of the best isoform) per peptide id.</summary>
        public static IDictionary<int, double> get_PeptideIdPrsScoreMap(List<IsoformGroup> groups)
        {
            // An id listed in several groups keeps the score of the last one.
            Dictionary<int, double> result = new Dictionary<int, double>();
            foreach (IsoformGroup group in groups)
                foreach (int id in group.PeptideIDs)
                    result[id] = group.PeptideScore;
            return result;
        }

        /// <summary>Isoform confidence probability (0..1) of each peptide id's own isoform.</summary>
        public static IDictionary<int, double> get_PeptideIdPrsProbabilityMap(List<IsoformGroup> groups)
        {
            Dictionary<int, double> result = new Dictionary<int, double>();
            foreach (IsoformGroup group in groups)
                foreach (int id in group.PeptideIDs)
                    result[id] = group.GetIsoformProbability(id);
            return result;
        }

        /// <summary>All isoforms of the group, most probable first: "[S4(Phospho)]: 98.8; [S1(Phospho)]: 1.2"; the reason for groups not scored.</summary>
        public static IDictionary<int, string> get_PeptideIdPrsIsoformGroupReport(List<IsoformGroup> groups)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            foreach (IsoformGroup group in groups)
            {
                // Each isoform lists only its sites of scored modifications, in residue order and
                // separated by spaces, followed by its probability in percent.
                string report = group.IsScored
                    ? string.Join("; ", group.Isoforms.OrderByDescending(w => w.Probability).Select(isoform =>
                        string.Format(CultureInfo.InvariantCulture, "[{0}]: {1}",
                            string.Join(" ", isoform.Sites.Select((m, i) => new { m, i }).Where(w => w.m != null && group.ScoredModifications.Any(s => s.ID == w.m.ID))
                                                          .Select(w => string.Format("{0}{1}({2})", group.Residues[w.i], w.i + 1, w.m.Name))),
                            (isoform.Probability * 100).ToString("0.0", CultureInfo.InvariantCulture))))
                    : group.Reason;
                foreach (int id in group.PeptideIDs)
                    result[id] = report;
            }
            return result;
        }

        /// <summary>The sites of the most probable isoform with their site probabilities; the reason for groups not scored.</summary>
        public static IDictionary<int, string> get_PeptideIDBestPrsSiteProbabilityMap(List<IsoformGroup> groups)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            foreach (IsoformGroup group in groups)
            {
                // Starts as the reason, so not-scored groups write that text.
                string value = group.Reason;
                if (group.IsScored)
                {
                    Isoform best = group.BestIsoform;
                    List<string> sites = new List<string>();
                    // With no isoforms, best is null and the value becomes an empty string.
                    for (int i = 0; best != null && i < best.Sites.Length; i++)
                    {
                        AminoAcidModification modification = best.Sites[i];
                        if (modification == null || !group.ScoredModifications.Any(s => s.ID == modification.ID))
                            continue;
                        // The printed probability is that site's sum over all isoforms, not the
                        // best isoform's own probability; it is recomputed for every site.
                        sites.Add(group.SiteString(i, modification, group.GetSiteProbabilities(modification)[i]));
                    }
                    value = string.Join("; ", sites);
                }
                foreach (int id in group.PeptideIDs)
                    result[id] = value;
            }
            return result;
        }

        /// <summary>All possible sites of one modification with their probabilities, for peptides that carry it.</summary>
        public static IDictionary<int, string> get_PeptideIdPrsSiteProbabilitiesMap(List<IsoformGroup> groups, AminoAcidModification modification)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            // Groups that are not scored, and groups whose isoforms never carry the modification,
            // write no entry for their ids.
            foreach (IsoformGroup group in groups.Where(w => w.IsScored))
            {
                SortedDictionary<int, double> sites = group.GetSiteProbabilities(modification);
                if (sites.Count == 0)
                    continue;
                // The group's own instance with the same ID supplies the printed name when one is
                // present.
                AminoAcidModification named = group.ScoredModifications.FirstOrDefault(w => w.ID == modification.ID) ?? modification;
                string value = string.Join("; ", sites.Select(w => group.SiteString(w.Key, named, w.Value)));
                foreach (int id in group.PeptideIDs)
                    result[id] = value;
            }
            return result;
        }
    }
}
